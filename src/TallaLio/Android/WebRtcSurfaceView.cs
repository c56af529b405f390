/*
 * Builds the in-call video screen. A linear container holds the remote video grid, a scrolling
 * strip of remote thumbnails and the control bar, and the local camera preview sits above it in a
 * draggable card that snaps to a corner. OnSizeChanged only sets flags, and the next OnDraw
 * consumes them to re-lay the controls, resize the preview and move the thumbnail strip between a
 * vertical and a horizontal scroll view. Activate and Deactivate are guarded by the active flag
 * and start or stop capture on the activity's WebRTC client. TextWatcher keeps a name label hidden
 * while its text is empty.
 */
using System;
using Android.Content;
using Android.Animation;
using AndroidX.CardView.Widget;
using TallaLio.Android.Interfaces;
using Android.Graphics;
using Android.Widget;
using Android.Views;
using Android.Text;
using Android.Util;
using Xam.WebRtc.Android;

namespace TallaLio.Android
{
    public class WebRtcSurfaceView : RelativeLayout, View.IOnTouchListener
    {

        public readonly RemoteVideoGridLayout remoteVideoView;
        public readonly RemoteMiniGridLayout remoteMiniView;
        /// <summary>
        /// Its measured size supplies the aspect ratio that SetLocalViewSizeAndPos keeps when it
        /// scales the preview.
        /// </summary>
        public readonly SurfaceViewRenderer localView;

        public VideoViewControls videoViewControls;
        public VideoViewControlsV2 videoViewControlsV2;

        /// <summary>
        /// Makes repeated Activate or Deactivate calls return early, so capture is started or
        /// stopped once per transition.
        /// </summary>
        private bool active = false;

        /// <summary>
        /// Exactly one of the two scroll views holds remoteMiniView at a time: the vertical one in
        /// landscape, the horizontal one in portrait.
        /// </summary>
        private ScrollView miniScrollView;
        private HorizontalScrollView miniScrollViewHorizontal;

        /// <summary>
        /// The preview's outer container is moved with SetX/SetY and sized through localParams; the
        /// CardView inside it shows its background as a border around the 2dp-inset preview.
        /// </summary>
        private RelativeLayout _localViewContainer;
        private CardView _localViewWrapper;
        /// <summary>
        /// Gap kept between a snapped preview and the edges of remoteVideoView.
        /// </summary>
        private int localViewMargin = WebviewActivity.DpToPx(10);

        public RelativeLayout remoteViewContainer;

        private RelativeLayout.LayoutParams localParams;
        private RelativeLayout.LayoutParams localViewParams;
        private LinearLayout mainLinearLayoutContainer;

        /// <summary>
        /// Border colour at rest; the lighter colour below is shown while the preview is being
        /// dragged.
        /// </summary>
        private Color localViewBorderColor = Color.Rgb(30, 30, 30);
        private Color localViewBorderColorActive = Color.Rgb(80, 80, 80);

        /// <summary>
        /// Container position and raw touch position captured on ACTION_DOWN; a move applies the
        /// finger's delta to the starting position.
        /// </summary>
        private int _initialX;
        private int _initialY;
        private float _initialTouchX;
        private float _initialTouchY;

        /// <summary>
        /// True from touch-down to release on the preview, so touches reaching the surface
        /// meanwhile do not request a controls toggle.
        /// </summary>
        private bool _movingLocalView = false;

        private int localViewAnimationDuration = 500;
        /// <summary>
        /// Corner of the preview: Q2 is top-right, Q3 bottom-left, Q4 bottom-right, and all false
        /// means top-left. It starts top-right.
        /// </summary>
        private bool localViewPosQ2 = true;
        private bool localViewPosQ3 = false;
        private bool localViewPosQ4 = false;

        global::Android.Content.Context _context;

        /// <summary>
        /// Set in OnSizeChanged and consumed, then reset, in OnDraw.
        /// </summary>
        private bool orientationChanged = false;
        private bool sizeChanged = false;

        /// <summary>
        /// Last size of this view, used to scale the preview against the screen's long or short
        /// side.
        /// </summary>
        private int lastW = 0;
        private int lastH = 0;

        /// <summary>
        /// While true, OnTouch swallows every event so a new drag cannot fight the snap animation.
        /// </summary>
        private bool localViewIsAnimating = false;

        public WebRtcSurfaceView(Context context, ICallHandler callHandler, IDeviceHandler deviceHandler) : base(context)
        {

            _context = context;

            // The whole surface listens too, so a tap outside the preview reaches OnTouch and asks
            // the controls to toggle.
            SetOnTouchListener(this);
            SetBackgroundColor(Color.Black);

            LayoutParameters = new RelativeLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

            mainLinearLayoutContainer = new LinearLayout(context);
            mainLinearLayoutContainer.Orientation = Orientation.Vertical;
            mainLinearLayoutContainer.LayoutParameters = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

            remoteVideoView = new RemoteVideoGridLayout(context, this);
            LinearLayout.LayoutParams remoteVideoViewParams = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            // Weight 1 gives the remote grid whatever space the thumbnail strip and controls
            // leave, along either axis of the container.
            remoteVideoViewParams.Weight = 1;
            remoteVideoView.LayoutParameters = remoteVideoViewParams;

            miniScrollViewHorizontal = new HorizontalScrollView(context);
            miniScrollView = new ScrollView(context);

            // Both scroll views share this one params object.
            LinearLayout.LayoutParams miniScrollViewParams = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            miniScrollView.LayoutParameters = miniScrollViewParams;
            miniScrollViewHorizontal.LayoutParameters = miniScrollViewParams;

            remoteMiniView = new RemoteMiniGridLayout(context, this);
            remoteMiniView.SetBackgroundColor(new global::Android.Graphics.Color(40, 40, 40));
            // Starts in the vertical scroll view; OnOrientationChanged moves it to match the real
            // orientation.
            miniScrollView.AddView(remoteMiniView);

            localView = new SurfaceViewRenderer(context);
            localView.LayoutChange += (sender, e) => {

                // Reacts only when the preview's bounds actually change, not on every layout pass.
                if (e.Right != e.OldRight || e.Left != e.OldLeft || e.Bottom != e.OldBottom || e.Top != e.OldTop)
                {
                    Console.WriteLine("localView.LayoutChange");
                    SetLocalViewSizeAndPos(true);
                }

            };
            // Puts the preview's surface above the other video surfaces so it is not hidden behind
            // the remote video.
            localView.SetZOrderMediaOverlay(true);

            localViewParams = new RelativeLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            int margin = WebviewActivity.DpToPx(2);
            localViewParams.SetMargins(margin, margin, margin, margin);
            localView.LayoutParameters = localViewParams;

            _localViewContainer = new RelativeLayout(context);
            // Placeholder 300x300 pixel size, replaced once SetLocalViewSizeAndPos sees a measured
            // preview.
            localParams = new RelativeLayout.LayoutParams(300, 300);
            _localViewContainer.LayoutParameters = localParams;

            _localViewWrapper = new CardView(context);
            _localViewWrapper.SetBackgroundColor(localViewBorderColor);
            RelativeLayout.LayoutParams localViewWrapperParams = new RelativeLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            localViewWrapperParams.AddRule(LayoutRules.AlignParentRight);
            _localViewWrapper.LayoutParameters = localViewWrapperParams;

            videoViewControlsV2 = new VideoViewControlsV2(context, callHandler, deviceHandler);
            videoViewControlsV2.SetBackgroundColor(Color.Gray);
            videoViewControlsV2.LayoutParameters = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent, WebviewActivity.DpToPx(85)); // Initial horizontal layout

            _localViewWrapper.AddView(localView);
            _localViewContainer.AddView(_localViewWrapper);

            _localViewContainer.SetOnTouchListener(this);

            mainLinearLayoutContainer.AddView(remoteVideoView);
            mainLinearLayoutContainer.AddView(miniScrollView);
            // Both scroll views stay in the container; only the one holding remoteMiniView shows
            // thumbnails.
            mainLinearLayoutContainer.AddView(miniScrollViewHorizontal);
            mainLinearLayoutContainer.AddView(videoViewControlsV2);

            AddView(mainLinearLayoutContainer);
            // Added after the main container so the draggable preview is drawn on top of it.
            AddView(_localViewContainer);


            // This controls object is not added as a child here; it only receives touch start/stop
            // and toggle requests.
            videoViewControls = new VideoViewControls(callHandler, deviceHandler);

        }

        public void OnOrientationChanged()
        {

            try
            {
                // Orientation comes from the activity, not from this view's size.
                if (WebviewActivity.GetInstance().OrientationIsLandscape())
                {

                    // Landscape lays the grid, thumbnail column and controls out side by side,
                    // with the controls as an 85dp-wide vertical column.
                    mainLinearLayoutContainer.Orientation = Orientation.Horizontal;


                    this.videoViewControlsV2.videoControls.Orientation = Orientation.Vertical;
                    this.videoViewControlsV2.LayoutParameters.Width = WebviewActivity.DpToPx(85);
                    this.videoViewControlsV2.LayoutParameters.Height = ViewGroup.LayoutParams.MatchParent;

                    this.remoteMiniView.LayoutParameters.Width = WebviewActivity.DpToPx(85);
                    this.remoteMiniView.LayoutParameters.Height = ViewGroup.LayoutParams.MatchParent;

                    // Both scroll views are emptied before the add, because Android refuses to add
                    // a view that still has a parent.
                    miniScrollViewHorizontal.RemoveAllViews();
                    miniScrollView.RemoveAllViews();
                    miniScrollView.AddView(this.remoteMiniView);

                }
                else
                {

                    mainLinearLayoutContainer.Orientation = Orientation.Vertical;

                    this.videoViewControlsV2.videoControls.Orientation = Orientation.Horizontal;
                    this.videoViewControlsV2.LayoutParameters.Width = ViewGroup.LayoutParams.MatchParent;
                    this.videoViewControlsV2.LayoutParameters.Height = WebviewActivity.DpToPx(85);

                    this.remoteMiniView.LayoutParameters.Width = ViewGroup.LayoutParams.MatchParent;
                    this.remoteMiniView.LayoutParameters.Height = WebviewActivity.DpToPx(85);

                    miniScrollView.RemoveAllViews();
                    miniScrollViewHorizontal.RemoveAllViews();
                    miniScrollViewHorizontal.AddView(this.remoteMiniView);

                }

                // Visibility is re-applied after each move between scroll views.
                remoteMiniView.SetVisibility(remoteMiniView.ShouldBeVisible());

            }
            catch (Exception e)
            {
                Console.WriteLine("Error in OnOrientationChanged");
                Console.WriteLine(e.ToString());
            }

        }

        protected override void OnDraw(global::Android.Graphics.Canvas canvas)
        {
            base.OnDraw(canvas);
            // Deferred layout work runs here rather than inside OnSizeChanged. Each flag is
            // cleared before its work so the step runs once per change.
            if (sizeChanged || orientationChanged)
            {
                videoViewControlsV2.SetLayout();
            }
            
            if (sizeChanged)
            {
                sizeChanged = false;
                SetLocalViewSizeAndPos(true);
            }

            if (orientationChanged)
            {
                orientationChanged = false;
                OnOrientationChanged();
            }

        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            // Counts as an orientation change only when the shape flips between portrait and
            // landscape. For example, 1080x2280 to 2280x1080 qualifies, while the first sizing
            // from 0x0 or a resize that keeps the shape does not.
            if ((w > h && oldw < oldh) || (w < h && oldw > oldh))
            {
                orientationChanged = true;
            }

            lastW = w;
            lastH = h;

            // Every size change triggers a preview resize on the next draw, even without an
            // orientation flip.
            sizeChanged = true;
            
        }

        /// <summary>
        /// Scales the preview to one sixth of the screen's width in landscape or height in
        /// portrait, keeping the camera's aspect ratio. When setPos is true it re-snaps the preview
        /// to its stored corner.
        /// </summary>
        public void SetLocalViewSizeAndPos(bool setPos)
        {
            int lW = localView.MeasuredWidth;
            int lH = localView.MeasuredHeight;

            // Until the preview has been measured, the placeholder size and position stay
            // unchanged.
            if (lW > 0 && lH > 0)
            {

                // The ratio is always at least 1 (long side over short side), so landscape gives a
                // wide preview and portrait a tall one.
                float videoAspectRatio = lW > lH ? (float)lW / lH : (float)lH / lW;
                bool landscapeOrientation = lastW > lastH;


                int setW = 0;
                int setH = 0;
                // Example: in portrait 1080x2280 with a 300x400 preview, the ratio is 1.333, so
                // setH = 380 and setW = 285. In landscape 2280x1080 the result is 380 wide by 285
                // high.
                if (landscapeOrientation)
                {
                    setW = lastW / 6;
                    setH = (int)(setW / videoAspectRatio);
                }
                else
                {
                    setH = lastH / 6;
                    setW = (int)(setH / videoAspectRatio);
                }

                localParams.Width = setW;
                localParams.Height = setH;

                if (setPos)
                {
                    // Uses setW/setH rather than the container's Width/Height, which still hold
                    // the previous layout's size. Corners are measured against remoteVideoView,
                    // not the whole surface.
                    int finalX = (this.localViewPosQ2 || this.localViewPosQ4) ?
                        this.remoteVideoView.Width - setW - localViewMargin : localViewMargin;
                    int finalY = (this.localViewPosQ3 || this.localViewPosQ4) ?
                        this.remoteVideoView.Height - setH - localViewMargin : localViewMargin;
                    _localViewContainer.SetX(finalX);
                    _localViewContainer.SetY(finalY);

                }
            }
        }

        public void Activate(bool videoCall)
        {

            // A second call while already active does nothing.
            if (this.active == true)
            {
                return;
            }
            this.active = true;

            // Applies the orientation layout before the controls are shown.
            OnOrientationChanged();

            this.videoViewControls.TouchStart();
            this.videoViewControlsV2.Activate();

            // Only video calls start camera capture.
            if (videoCall)
            {
                WebviewActivity.GetInstance().webRtcClient.StartCapture();
            }

        }

        public void Deactivate()
        {

            if (this.active == false)
            {
                return;
            }
            this.active = false;

            this.videoViewControls.TouchStop();

            // Capture is stopped whatever kind of call was active.
            WebviewActivity.GetInstance().webRtcClient.StopCapture();
        }

        public bool OnTouch(View v, MotionEvent e)
        {

            if (this.localViewIsAnimating){
                return true;
            }

            if (v == _localViewContainer)
            {
                // Drag uses raw screen coordinates, so the offset stays correct while the
                // container moves under the finger.
                switch (e.Action)
                {
                    case MotionEventActions.Down:
                        _movingLocalView = true;
                        _initialX = (int)_localViewContainer.GetX();
                        _initialY = (int)_localViewContainer.GetY();
                        _initialTouchX = e.RawX;
                        _initialTouchY = e.RawY;

                        _localViewWrapper.SetBackgroundColor(localViewBorderColorActive);

                        return true;

                    case MotionEventActions.Move:
                        _localViewContainer.SetX(_initialX + (int)(e.RawX - _initialTouchX));
                        _localViewContainer.SetY(_initialY + (int)(e.RawY - _initialTouchY));

                        return true;

                    case MotionEventActions.Up:
                    case MotionEventActions.Cancel:

                        float localX = _localViewContainer.GetX();
                        float localY = _localViewContainer.GetY();

                        // On release, the preview snaps to the quadrant holding its centre. For
                        // example, with remoteVideoView 1080 wide and a 285-wide preview dropped
                        // at X = 600, the centre 742.5 is past 540, so finalX = 1080 − 285 −
                        // localViewMargin.
                        bool rightSide = (localX + _localViewContainer.Width / 2) > (remoteVideoView.Width / 2);
                        bool bottomSide = (localY + _localViewContainer.Height / 2) > (remoteVideoView.Height / 2);

                        int finalX = rightSide ?
                            remoteVideoView.Width - _localViewContainer.Width - this.localViewMargin : this.localViewMargin;
                        int finalY = bottomSide ? 
                            remoteVideoView.Height - _localViewContainer.Height - this.localViewMargin : this.localViewMargin;

                        // Stores the chosen corner so later resizes in SetLocalViewSizeAndPos keep
                        // the preview there.
                        if (rightSide & bottomSide){
                            this.localViewPosQ2 = false;
                            this.localViewPosQ3 = false;
                            this.localViewPosQ4 = true;
                        }else if (rightSide && !bottomSide){
                            this.localViewPosQ2 = true;
                            this.localViewPosQ3 = false;
                            this.localViewPosQ4 = false;
                        }else if (!rightSide & bottomSide){
                            this.localViewPosQ2 = false;
                            this.localViewPosQ3 = true;
                            this.localViewPosQ4 = false;
                        }else if (!rightSide && !bottomSide){
                            this.localViewPosQ2 = false;
                            this.localViewPosQ3 = false;
                            this.localViewPosQ4 = false;
                        }
                        
                        // A straight path lets one animator move X and Y together from the drop
                        // point to the corner.
                        global::Android.Graphics.Path path = new global::Android.Graphics.Path();
                        path.MoveTo(localX, localY);
                        path.LineTo(finalX, finalY);

                        ObjectAnimator animator = ObjectAnimator.OfFloat(_localViewContainer, View.X, View.Y, path);
                        animator.SetDuration(localViewAnimationDuration);
                        animator.Start();
                        // The flag is cleared after the animation's duration by a thread-pool work
                        // item.
                        this.localViewIsAnimating = true;
                        System.Threading.ThreadPool.QueueUserWorkItem(o => {
                            System.Threading.Thread.Sleep(localViewAnimationDuration);
                            this.localViewIsAnimating = false;
                        });
                        
                        _movingLocalView = false;
                        _localViewWrapper.SetBackgroundColor(localViewBorderColor);



                        return true;
                }
            }
            else
            {
                // A touch outside the preview requests a controls toggle unless a preview drag is
                // in progress.
                if (!_movingLocalView)
                {
                    this.videoViewControls.shouldToggleControls = true;
                }
            }

            // Every event is consumed, so touches on this surface do not reach views beneath it.
            return true;

        }

        /// <summary>
        /// Builds a bottom-centred pill holding a one-line name and a small muted icon. It returns
        /// null when no text view is given.
        /// </summary>
        public LinearLayout InitNameView(TextView textView, ImageView mutedImage, bool bottomMargin)
        {

            if (textView == null)
            {
                return null;
            }

            Color nameTextColor = new Color(230, 230, 230);

            LinearLayout nameContainer = new LinearLayout(_context);
            // The container starts hidden when the name is empty; the TextWatcher keeps its
            // visibility in step with later text changes.
            if (String.IsNullOrEmpty(textView.Text))
            {
                nameContainer.Visibility = ViewStates.Gone;
            }

            textView.AddTextChangedListener(new TextWatcher(nameContainer, textView));
            textView.SetTextColor(nameTextColor);
            textView.SetMaxLines(1);
            // The name stays on one line and fades at the edge instead of wrapping.
            textView.SetHorizontallyScrolling(true);
            textView.HorizontalFadingEdgeEnabled = true;
            textView.SetFadingEdgeLength(20);
            textView.SetTextSize(ComplexUnitType.Dip, 9);

            LinearLayout.LayoutParams textViewParams = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            // Weight 1 lets the name take the row's spare width beside the fixed 10dp icon.
            textViewParams.Weight = 1;
            textView.LayoutParameters = textViewParams;

            mutedImage.SetImageResource(2131230985);
            // The muted icon starts hidden.
            mutedImage.Visibility = ViewStates.Gone;
            LinearLayout.LayoutParams mutedImageParams = new LinearLayout.LayoutParams(
                WebviewActivity.DpToPx(10), WebviewActivity.DpToPx(10));
            mutedImageParams.Gravity = GravityFlags.CenterVertical;
            mutedImageParams.MarginStart = WebviewActivity.DpToPx(3);
            mutedImage.LayoutParameters = mutedImageParams;

            nameContainer.SetBackgroundResource(2131231042);
            // These are RelativeLayout params, so the centring and bottom alignment only take
            // effect when the caller adds the container to a RelativeLayout.
            RelativeLayout.LayoutParams nameContainerParams = new RelativeLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            nameContainerParams.AddRule(LayoutRules.CenterHorizontal);
            nameContainerParams.AddRule(LayoutRules.AlignParentBottom);
            if (bottomMargin)
            {
                nameContainerParams.BottomMargin = WebviewActivity.DpToPx(4);
            }
            nameContainer.LayoutParameters = nameContainerParams;

            nameContainer.AddView(textView);
            nameContainer.AddView(mutedImage);

            return nameContainer;

        }

    }

    /// <summary>
    /// Shows or hides a name container based on whether the watched text is empty after each
    /// change.
    /// </summary>
    public class TextWatcher : Java.Lang.Object, ITextWatcher
    {

        LinearLayout container;
        TextView textView;

        public TextWatcher(LinearLayout linearLayout, TextView textView)
        {
            this.container = linearLayout;
            this.textView = textView;
        }

        public void AfterTextChanged(IEditable s)
        {
            // Empty text, including text cleared to "", collapses the container with Gone so it
            // takes no space.
            if (String.IsNullOrEmpty(s.ToString()))
            {
                container.Visibility = ViewStates.Gone;
            }
            else
            {
                container.Visibility = ViewStates.Visible;
            }
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
        {

        }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
        {
        }
    }

}
