// Part of the stand-in IDE: the IDE's objects are COM objects behind large interop interfaces. A
// ComProxy shows a plain host object as those interfaces and forwards each call, by member name,
// to the object's member of the same name; the add-in calls only a few of them.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace TSqlCop.Host
{
    /// <summary>
    /// Names the interop interfaces a host class answers as.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StandsForAttribute : Attribute
    {
        public StandsForAttribute(params Type[] interfaces)
        {
            Interfaces = interfaces;
        }

        public Type[] Interfaces { get; }
    }

    public class ComProxy : RealProxy, IRemotingTypeInfo
    {
        private static readonly ConditionalWeakTable<object, object> proxies = new ConditionalWeakTable<object, object>();

        private readonly Type[] interfaces;

        private ComProxy(object target, Type[] interfaces)
            : base(interfaces[0])
        {
            Target = target;
            this.interfaces = interfaces;
        }

        /// <summary>
        /// Set by every call into the IDE, from any thread; the host waits for it to settle.
        /// </summary>
        public static DateTime LastCall { get; private set; } = DateTime.Now;

        public object Target { get; }

        public string TypeName { get; set; }

        /// <summary>
        /// The one proxy of a host object, so identity holds across calls. Objects of classes
        /// without StandsFor are returned as they are.
        /// </summary>
        public static object For(object target)
        {
            var standsFor = target?.GetType().GetCustomAttribute<StandsForAttribute>();
            if (standsFor == null)
            {
                return target;
            }

            return proxies.GetValue(target, t => new ComProxy(t, standsFor.Interfaces).GetTransparentProxy());
        }

        public static T For<T>(object target) => (T)For(target);

        public static object TargetOf(object value) =>
            value != null && RemotingServices.IsTransparentProxy(value) && RemotingServices.GetRealProxy(value) is ComProxy proxy
                ? proxy.Target
                : value;

        public bool CanCastTo(Type fromType, object o) =>
            fromType.IsInstanceOfType(Target) || interfaces.Any(fromType.IsAssignableFrom);

        public override IMessage Invoke(IMessage message)
        {
            LastCall = DateTime.Now;
            var call = (IMethodCallMessage)message;
            var args = call.Args.Select(TargetOf).ToArray();
            var method = Target.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == call.MethodName && m.GetParameters().Length == args.Length);

            if (method == null)
            {
                return new ReturnMessage(new NotImplementedException($"The stand-in IDE does not answer {call.MethodBase.DeclaringType.Name}.{call.MethodName}"), call);
            }

            try
            {
                var result = For(method.Invoke(Target, args));
                return new ReturnMessage(result, args.Select(For).ToArray(), args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException exception)
            {
                return new ReturnMessage(exception.InnerException, call);
            }
        }
    }
}
