using System;
using System.Reflection;
using System.Runtime.Loader;
using Portal_2D.Online;

namespace Portal_2D.Tests
{
    /// <summary>
    /// A fresh copy of the game's code and its stand-ins, as the next start of the program loads them.
    /// </summary>
    public static class NextStart
    {
        public static Type Load(Type type)
        {
            AssemblyLoadContext context = new AssemblyLoadContext("next start", true);
            context.LoadFromAssemblyPath(typeof(System.IO.IsolatedStorage.IsolatedStorageSettings).Assembly.Location);
            return context.LoadFromAssemblyPath(type.Assembly.Location).GetType(type.FullName);
        }

        public static T Settings<T>(string key)
        {
            Type settings = Load(typeof(System.IO.IsolatedStorage.IsolatedStorageSettings));
            object store = settings.GetProperty("ApplicationSettings").GetValue(null);
            return (T)settings.GetProperty("Item").GetValue(store, new object[] { key });
        }
    }
}
