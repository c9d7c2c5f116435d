/*
 * Works out the element type of a sequence type, which the query provider uses to build a Query of
 * the matching element type. GetElementType returns T for the first IEnumerable<T> found, or the
 * type itself when none is found. FindIEnumerable tries arrays, then generic arguments, then
 * interfaces, then base types, recursing as it goes.
 */
using System;
using System.Collections.Generic;

namespace Gluon.Query
{
    internal static class TypeSupport
    {
        public static Type GetElementType(Type type)
        {
            Type iface = FindIEnumerable(type);

            if (iface == null)
                return type;

            // For IEnumerable<Customer> this returns Customer.
            return iface.GetGenericArguments()[0];
        }

        private static Type FindIEnumerable(Type type)
        {
            // Returning null here makes string count as a single value rather than as a sequence
            // of char.
            if (type == null || type == typeof(string))
                return null;

            if (type.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(type.GetElementType());

            if (type.IsGenericType)
            {
                // Each generic argument T is tried in turn, and the first IEnumerable<T> the type
                // can be assigned to wins.
                foreach (Type arg in type.GetGenericArguments())
                {
                    Type enumerable = typeof(IEnumerable<>).MakeGenericType(arg);

                    if (enumerable.IsAssignableFrom(type))
                        return enumerable;
                }
            }

            Type[] interfaces = type.GetInterfaces();
            if (interfaces != null && interfaces.Length > 0)
            {
                foreach (Type @interface in interfaces)
                {
                    Type enumerable = FindIEnumerable(@interface);

                    if (enumerable != null)
                        return enumerable;
                }
            }

            // The walk up the base types stops before object.
            if (type.BaseType != null && type.BaseType != typeof(object))
                return FindIEnumerable(type.BaseType);

            return null;
        }
    }
}
