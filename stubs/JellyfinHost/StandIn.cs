using System;
using System.Collections.Generic;
using System.Reflection;

namespace JellyfinHost
{
    /// <summary>
    /// Stand-in for a Jellyfin host interface: it answers the members in its table (a property getter
    /// as "get_Name") and throws NotSupportedException for every other member.
    /// </summary>
    public class StandIn<T> : DispatchProxy
        where T : class
    {
        private Dictionary<string, Func<object?[], object?>> _members = new();

        public static T Create(Dictionary<string, Func<object?[], object?>> members)
        {
            var proxy = Create<T, StandIn<T>>();
            ((StandIn<T>)(object)proxy)._members = members;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            return _members.TryGetValue(targetMethod!.Name, out var member)
                ? member(args ?? Array.Empty<object?>())
                : throw new NotSupportedException(typeof(T).Name + "." + targetMethod.Name);
        }
    }
}
