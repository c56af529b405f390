// Stand-in for Mono.Android's Java.Lang, Java.Interop and Android.Runtime: the Java object base,
// Java strings, threads and the binding attributes, as plain .NET types.
using System;
using System.Collections.Generic;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose()
        {
        }

        public static explicit operator string(Object value)
        {
            return value?.ToString();
        }

        // An array handed to Java as one object, as WebChromeClient.FileChooserParams.ParseResult's
        // result goes to IValueCallback.OnReceiveValue.
        public static implicit operator Object(Object[] items)
        {
            return items == null ? null : new ObjectArray(items);
        }
    }

    public class ObjectArray : Object
    {
        public readonly Object[] Items;

        public ObjectArray(Object[] items)
        {
            Items = items;
        }
    }

    public interface ICharSequence
    {
    }

    public sealed class String : Object, ICharSequence
    {
        private readonly string value;

        public String(string value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value;
        }
    }

    public class Class : Object
    {
        public readonly Type Type;

        public Class(Type type)
        {
            Type = type;
        }
    }

    public class Thread : Object
    {
        public string Name { get; private set; }

        public static Thread CurrentThread()
        {
            var t = System.Threading.Thread.CurrentThread;
            return new Thread { Name = t.Name ?? ("Thread-" + t.ManagedThreadId) };
        }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        // Ids are compiled in as constants here, so there is nothing to refresh.
        public static void UpdateIdValues()
        {
        }
    }

    public static class Extensions
    {
        public static T JavaCast<T>(Java.Lang.Object instance) where T : class
        {
            return instance == null ? null : (T)(object)instance;
        }
    }
}
