/*
 * Keeps three shared Android wake locks: a full lock that also wakes the screen, a partial lock
 * that keeps the CPU running, and a proximity lock that turns the screen off while the sensor is
 * covered. Each acquire or release is posted to the UI thread and acts only when the lock's held
 * state calls for it, so repeated acquires through this class never stack and a release of an
 * unheld lock is skipped.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System;

namespace TallaLio.Android
{
    /// <summary>
    /// The locks are static: the first instance makes them and later instances share them, so a
    /// held lock can still be released.
    /// </summary>
    public class WakeLocks
    {
        private static PowerManager.WakeLock fullWakeLock;
        private static PowerManager.WakeLock partialWakeLock;
        private static PowerManager.WakeLock proximityWakeLock;
        /// <summary>
        /// Reassigned by every constructor call, though only the first call creates the locks with
        /// it.
        /// </summary>
        private static PowerManager pm;
        public WakeLocks()
        {
            pm = (PowerManager)global::Android.App.Application.Context.ApplicationContext.GetSystemService(Context.PowerService);
            // ??= keeps a lock another instance already made, so every instance shares the same
            // held state.
            fullWakeLock ??= pm.NewWakeLock(WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup, "full wake lock");
            partialWakeLock ??= pm.NewWakeLock(WakeLockFlags.Partial, "partial wake lock");
            proximityWakeLock ??= pm.NewWakeLock(WakeLockFlags.ProximityScreenOff, "proximity screen off");
        }

        public void FullWakeLockAcquire()
        {
            // Posted to the UI thread, so acquires and releases run one at a time in the order
            // they were posted; when the caller is already on the UI thread it runs at once.
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                if (fullWakeLock == null)
                    return;
                // Android wake locks count acquires by default, so checking IsHeld keeps the count
                // at one and a single release frees the lock.
                if (!fullWakeLock.IsHeld)
                {
                    Console.WriteLine("FullWakeLockAcquire");
                    fullWakeLock.Acquire();
                }
            });
        }

        public void FullWakeLockRelease()
        {
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                if (fullWakeLock == null)
                    return;
                // Releasing a lock that is not held throws, so release runs only while the lock is
                // held.
                if (fullWakeLock.IsHeld)
                {
                    Console.WriteLine("FullWakeLockRelease");
                    fullWakeLock.Release();
                }
            });
        }

        public void PartialWakeLockAcquire()
        {
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                if (partialWakeLock == null)
                    return;
                if (!partialWakeLock.IsHeld)
                {
                    Console.WriteLine("PartialWakeLockAcquire");
                    partialWakeLock.Acquire();
                }
            });
        }

        public void PartialWakeLockRelease()
        {
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                if (partialWakeLock == null)
                    return;
                if (partialWakeLock.IsHeld)
                {
                    Console.WriteLine("PartialWakeLockRelease");
                    partialWakeLock.Release();
                }
            });
        }

        public void ProximityWakeLockAcquire()
        {
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                if (proximityWakeLock == null)
                    return;
                if (!proximityWakeLock.IsHeld)
                {
                    Console.WriteLine("ProximityWakeLockAcquire");
                    proximityWakeLock.Acquire();
                }
            });
        }

        public void ProximityWakeLockRelease()
        {
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                if (proximityWakeLock == null)
                    return;
                if (proximityWakeLock.IsHeld)
                {
                    Console.WriteLine("ProximityWakeLockRelease");
                    proximityWakeLock.Release();
                }
            });
        }


    }
}
