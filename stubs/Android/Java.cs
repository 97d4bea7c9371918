// Stand-in for the Java side of Mono.Android (Java.Lang, Java.IO, Java.Util): plain .NET objects
// with the members the app calls.
using System;

namespace Java.Lang
{
    /// <summary>Base of every bound Java type; strings and ints convert to it for format arguments.</summary>
    public class Object : IDisposable
    {
        internal object boxed;

        public Class Class => new Class(GetType());

        public static implicit operator Object(string value) => new Object { boxed = value };
        public static implicit operator Object(int value) => new Object { boxed = value };

        internal object Unbox() => boxed ?? this;

        public override string ToString() => boxed != null ? boxed.ToString() : base.ToString();

        public void Dispose() { }
    }

    public class Throwable : Exception
    {
        public Throwable(string message) : base(message) { }
    }

    public class NoSuchFieldException : Throwable
    {
        public NoSuchFieldException(string message) : base(message) { }
    }

    public class Class : Object
    {
        readonly Type type;

        public Class(Type type) { this.type = type; }

        /// <summary>The stand-in's views hold no Java fields: any lookup fails as on a platform without it.</summary>
        public Reflect.Field GetDeclaredField(string name)
        {
            throw new NoSuchFieldException(type.Name + "." + name);
        }
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.Now.ToUnixTimeMilliseconds();
    }
}

namespace Java.Lang.Reflect
{
    public class Field : Java.Lang.Object
    {
        public bool Accessible { get; set; }

        public Java.Lang.Object Get(Java.Lang.Object obj) => null;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }

        public string AbsolutePath { get; }

    }
}

namespace Java.Lang
{
    public class RuntimeException : Throwable
    {
        public RuntimeException(string message) : base(message) { }
    }
}
