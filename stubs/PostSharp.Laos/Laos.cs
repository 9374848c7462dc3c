// Stand-in for PostSharp Laos's runtime types. PostSharp's weaver is not rebuilt: whoever calls an
// aspect does the woven code's part, building these event args and calling the aspect itself.
using System;
using System.Reflection;

namespace PostSharp.Laos
{
    public abstract class OnFieldAccessAspect : Attribute
    {
        public virtual void OnGetValue(FieldAccessEventArgs eventArgs)
        {
        }

        public virtual void OnSetValue(FieldAccessEventArgs eventArgs)
        {
        }
    }

    public class FieldAccessEventArgs
    {
        private readonly object _instance;

        public FieldAccessEventArgs(object instance, FieldInfo fieldInfo)
        {
            _instance = instance;
            FieldInfo = fieldInfo;
            ExposedFieldValue = StoredFieldValue;
        }

        public FieldInfo FieldInfo { get; private set; }

        /// <summary>
        /// The value the field read hands back.
        /// </summary>
        public object ExposedFieldValue { get; set; }

        public object StoredFieldValue
        {
            get { return FieldInfo.GetValue(_instance); }
            set { FieldInfo.SetValue(_instance, value); }
        }
    }

    public abstract class OnMethodInvocationAspect : Attribute
    {
        public virtual void OnInvocation(MethodInvocationEventArgs eventArgs)
        {
        }
    }

    public class MethodInvocationEventArgs
    {
        private readonly object[] _arguments;

        public MethodInvocationEventArgs(Delegate @delegate, object[] arguments)
        {
            Delegate = @delegate;
            _arguments = arguments;
        }

        public Delegate Delegate { get; private set; }

        public object ReturnValue { get; set; }

        /// <summary>
        /// Calls the method; its exceptions arrive wrapped in TargetInvocationException.
        /// </summary>
        public void Proceed()
        {
            ReturnValue = Delegate.DynamicInvoke(_arguments);
        }
    }
}
