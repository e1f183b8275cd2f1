using System;

namespace DotNetUtils
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs the action on the object and hands the object back, so settings can be chained
        /// after an initializer.
        /// </summary>
        public static T Assign<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }
    }
}
