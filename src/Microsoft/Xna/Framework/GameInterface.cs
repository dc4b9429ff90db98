/*
 * Resolves dotted names such as "a.b.c" to objects, properties, methods and values by reflection
 * over a list of source objects, starting with the game taken from Renderer.Game. The registered
 * delegate lists are asked first. On a miss, GetProperty walks the path with GetObject and binds
 * the last segment, and GetValue and GetAttribute read through that binding, falling back to 0 or
 * an empty string. Nested GameInterface sources are searched before reflection. Any source that
 * exposes GetObject(string) or GetProperty(string) is called as a further level of lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Xna.Framework
{
    public class GameInterface
    {
        public Game Game;

        /// <summary>
        /// Sources are searched in order and the first match wins, so earlier entries shadow later
        /// ones.
        /// </summary>
        public List<object> Sources = new List<object>();

        /// <summary>
        /// A delegate returns null to pass; the first non-null answer is used.
        /// </summary>
        public List<ValueInterfaceDel> ValueInterfaces = new List<ValueInterfaceDel>();

        public List<AttributeInterfaceDel> AttributeInterfaces = new List<AttributeInterfaceDel>();

        public List<PropertyInterfaceDel> PropertyInterfaces = new List<PropertyInterfaceDel>();

        public delegate float? ValueInterfaceDel(string name);
        public delegate string AttributeInterfaceDel(string name);
        public delegate PropertyBinding? PropertyInterfaceDel(string name);

        public GameInterface()
        {
            // Renderer.Game is read at construction time, so it needs to be set beforehand.
            Game = Renderer.Game;
            Sources.Add(Game);
        }

        public object GetObject(string name)
        {
            return GetObject(ref name, true);
        }

        static Type[] _strTypeArr = new[] { typeof(string) };
        static object[] _objArr = new object[1];

        /// <summary>
        /// On return, name holds the unresolved tail. With fullyResolve false, the last segment is
        /// left alone: "a.b.c" resolves a and then b, and leaves name as "c" for the caller to
        /// bind, while a name with no dot returns null. With fullyResolve true, every segment is
        /// resolved.
        /// </summary>
        public object GetObject(ref string name, bool fullyResolve)
        {
            if (name == "")
                return null;

            object obj = null;
            // Nested GameInterfaces get the whole path first and always resolve it fully, even
            // when the caller asked for a partial result. On a hit, their leftover tail is copied
            // back into name.
            for (int i = 0; i < Sources.Count; i++)
            {
                if (Sources[i] is GameInterface)
                {
                    string next = name;
                    obj = (Sources[i] as GameInterface).GetObject(ref next, true);
                    if (obj != null)
                    {
                        name = next;
                        break;
                    }
                }
            }

            if (obj != null)
                return obj;
            while (true)
            {
                int len = name.IndexOf('.');
                if (fullyResolve == false)
                {
                    if (len == -1)
                        return obj;
                }
                else
                {
                    if (name.Length == 0)
                        return obj;
                    if (len == -1)
                        len = name.Length;
                }

                PropertyInfo prop = null;

                string next = name.Substring(0, len);
                // Strips the segment and its dot: "a.b" gives next "a" and leaves name "b". With
                // no dot left, len equals the length and name becomes empty.
                name = name.Substring(len + (len < name.Length ? 1 : 0));


                // Only the first segment is searched across all sources; later segments are looked
                // up only on the object found so far.
                for (int i = 0; i < (obj != null ? 1 : Sources.Count); i++)
                {
                    object crnt = obj != null ? obj : Sources[i];
                    prop = crnt.GetType().GetProperty(next);
                    if (prop != null)
                    {
                        obj = prop.GetValue(crnt, null);
                        next = null;
                        break;
                    }
                }
                // A segment whose value is null ends the path; it is not searched for at the top.
                if (next == null && obj == null)
                    return null;

                // Attempt indirected look up
                if (next != null)
                {
                    object retObj = null;
                    for (int i = 0; i < (obj != null ? 1 : Sources.Count); i++)
                    {
                        object crnt = obj != null ? obj : Sources[i];

                        if (crnt != null)
                        {
                            // An object that exposes a public GetObject(string) is asked to
                            // resolve the segment itself.
                            MethodInfo getValFunc = crnt.GetType().GetMethod("GetObject", _strTypeArr);

                            if (getValFunc != null)
                            {
                                // _objArr is a static buffer reused for every reflective call, in
                                // every instance.
                                _objArr[0] = next;
                                object value = getValFunc.Invoke(crnt, _objArr);

                                if (value != null)
                                {
                                    retObj = value;
                                    break;
                                }
                            }
                        }
                        if (obj != null)
                            break;
                    }

                    if (retObj != null)
                    {
                        obj = retObj;
                    }
                    else
                    {
                        // Past the first segment, a segment that cannot be resolved ends the walk
                        // with null.
                        if (obj != null)
                            break;
                        // Only for the first segment does the lookup fall back to GetProperty,
                        // which also asks the PropertyInterfaces delegates.
                        PropertyBinding? result = GetProperty(next);
                        if (result.HasValue == false)
                            break;
                        obj = result.Value.GetValueAs<object>();
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Tries AttributeInterfaces in order, then the string form of a property binding. Unknown
        /// names give an empty string.
        /// </summary>
        public string GetAttribute(string name)
        {
            for (int i = 0; i < AttributeInterfaces.Count; i++)
            {
                string obj = AttributeInterfaces[i](name);
                if (obj != null)
                    return obj;
            }

            PropertyBinding? property = GetProperty(name);
            if (property.HasValue == false)
                return "";

            return property.Value.GetValueAsString();
        }

        /// <summary>
        /// Follows the same order as GetAttribute, but numeric. An unknown name gives 0, which
        /// cannot be told apart from a real 0.
        /// </summary>
        public float GetValue(string name)
        {
            for (int i = 0; i < ValueInterfaces.Count; i++)
            {
                float? res = ValueInterfaces[i](name);
                if (res.HasValue)
                    return res.Value;
            }
            PropertyBinding? property = GetProperty(name);
            if (property.HasValue == false)
                return 0;

            return property.Value.GetValue();
        }

        public PropertyBinding? GetProperty(string name)
        {
            if (name == "")
                return null;

            for (int i = 0; i < PropertyInterfaces.Count; i++)
            {
                PropertyBinding? res = PropertyInterfaces[i](name);
                if (res.HasValue)
                {
                    // A delegate's result counts only when it is valid; an invalid result falls
                    // through to the next delegate.
                    if (res.Value.IsValid)
                        return res;
                }
            }

            // First: Follow object hierarchy down
            {
                string last = name;
                // For "a.b.c", the object at a.b is found and last becomes "c", which is then
                // bound as its property.
                object obj = GetObject(ref last, false);

                if (obj != null)
                {
                    return new PropertyBinding(obj, obj.GetType().GetProperty(last));
                }

                // A dotted name whose prefix did not resolve is not retried on the sources as a
                // plain property.
                int dot = name.IndexOf('.');
                if (dot >= 0)
                    return null;
            }

            // Second: Check current object
            for (int i = 0; i < Sources.Count; i++)
            {
                {
                    PropertyInfo prop = Sources[i].GetType().GetProperty(name);
                    if (prop != null)
                    {
                        return new PropertyBinding(Sources[i], prop);
                    }
                }

                {
                    // A source with its own GetProperty(string) is asked next, and its boxed
                    // result is cast back to a nullable binding.
                    MethodInfo getValFunc = Sources[i].GetType().GetMethod("GetProperty", _strTypeArr);

                    if (getValFunc != null)
                    {
                        _objArr[0] = name;
                        PropertyBinding? value = (PropertyBinding?)getValFunc.Invoke(Sources[i], _objArr);

                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }

            return null;
        }

        public MethodBinding? GetMethod(string name)
        {
            // For "a.b.Run", the object a.b is found and name becomes "Run". A bare name with no
            // dot finds no object unless a nested GameInterface source resolves it.
            object obj = GetObject(ref name, false);

            if (obj == null)
                return null;
            else
            {
                return new MethodBinding(obj, obj.GetType().GetMethod(name));
            }
        }
    }
}
