// Stand-in for the JScript .NET runtime (Microsoft.JScript, Microsoft.JScript.Vsa), which no registry
// serves: only the members that src/ calls, behaving as JScript .NET does and handing the JavaScript
// work on to Jint.
using System;
using System.Collections.Generic;
using System.Reflection;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Runtime.Interop;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript.Vsa
{
    public class VsaEngine
    {
        private readonly Stack<object> scriptObjects = new Stack<object>();

        public static VsaEngine CreateEngineWithType(RuntimeTypeHandle callingTypeHandle)
        {
            return new VsaEngine();
        }

        public object ScriptObjectStackTop()
        {
            return scriptObjects.Peek();
        }

        public object PopScriptObject()
        {
            return scriptObjects.Pop();
        }

        internal void PushScriptObject(object scriptObject)
        {
            scriptObjects.Push(scriptObject);
        }
    }
}

namespace Microsoft.JScript
{
    public enum JSError
    {
        SyntaxError
    }

    public class JScriptException : Exception
    {
        public JScriptException(JSError errorNumber) : base("Syntax error: the text is not valid syntax")
        {
        }

        internal JScriptException(string message) : base(message)
        {
        }
    }

    public class JSLocalField
    {
        internal readonly string Name;
        internal readonly int Slot;

        public JSLocalField(string name, RuntimeTypeHandle handle, int slotNumber)
        {
            Name = name;
            Slot = slotNumber;
        }
    }

    /// <summary>
    /// A frame in which text runs as inside a static method of a class: its public static methods are
    /// callable by their plain names, and each local field is a variable held in its slot of localVars.
    /// </summary>
    public class StackFrame
    {
        public object[] localVars;

        private readonly JSLocalField[] fields;
        private readonly Engine engine = new Engine();

        private StackFrame(Type thisclass, JSLocalField[] fields)
        {
            this.fields = fields;
            localVars = new object[fields.Length];
            TypeReference statics = TypeReference.CreateTypeReference(engine, thisclass);
            foreach (MethodInfo method in thisclass.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                engine.SetValue(method.Name, statics.Get(method.Name));
            }
        }

        public static void PushStackFrameForStaticMethod(RuntimeTypeHandle thisclass, JSLocalField[] fields, VsaEngine engine)
        {
            engine.PushScriptObject(new StackFrame(Type.GetTypeFromHandle(thisclass), fields));
        }

        internal object Evaluate(string source)
        {
            foreach (JSLocalField field in fields)
            {
                engine.SetValue(field.Name, localVars[field.Slot]);
            }
            try
            {
                return Convert.ToClr(engine.Evaluate(source));
            }
            finally
            {
                foreach (JSLocalField field in fields)
                {
                    localVars[field.Slot] = Convert.ToClr(engine.GetValue(field.Name));
                }
            }
        }
    }

    public class Eval
    {
        public static object JScriptEvaluate(object source, VsaEngine engine)
        {
            return JScriptEvaluate(source, null, engine);
        }

        public static object JScriptEvaluate(object source, object unsafeOption, VsaEngine engine)
        {
            if (!(source is string))
            {
                return source;
            }
            return ((StackFrame)engine.ScriptObjectStackTop()).Evaluate((string)source);
        }
    }

    public class Try
    {
        /// <summary>
        /// The value a rule threw; for an error the runtime raised, the exception, carrying its message.
        /// </summary>
        public static object JScriptExceptionValue(object e, VsaEngine engine)
        {
            JavaScriptException thrown = e as JavaScriptException;
            return thrown != null && !(thrown.Error is JsError) ? Convert.ToClr(thrown.Error) : e;
        }
    }

    public class Throw
    {
        public static Exception JScriptThrow(object value)
        {
            return value as Exception ?? new JScriptException(Convert.ToString(value, true));
        }
    }

    public class Equality
    {
        /// <summary>
        /// JavaScript's == on .NET values, where DBNull, null and undefined equal each other.
        /// </summary>
        public static bool JScriptEquals(object v1, object v2)
        {
            JsValue a = Convert.ToJs(v1);
            JsValue b = Convert.ToJs(v2);
            bool aNull = a.IsNull() || a.IsUndefined();
            bool bNull = b.IsNull() || b.IsUndefined();
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            if (a.IsObject() && b.IsObject())
            {
                return Equals(Convert.ToClr(a), Convert.ToClr(b));
            }
            a = TypeConverter.ToPrimitive(a);
            b = TypeConverter.ToPrimitive(b);
            if (a.IsString() && b.IsString())
            {
                return a.ToString() == b.ToString();
            }
            return TypeConverter.ToNumber(a) == TypeConverter.ToNumber(b);
        }
    }

    public class Convert
    {
        private static readonly Engine Conversions = new Engine();

        public static bool ToBoolean(object value, bool explicitConversion)
        {
            return TypeConverter.ToBoolean(ToJs(value));
        }

        public static string ToString(object value, bool explicitOK)
        {
            return TypeConverter.ToString(ToJs(value));
        }

        public static double ToNumber(object value)
        {
            return TypeConverter.ToNumber(ToJs(value));
        }

        public static object Coerce2(object value, TypeCode target, bool truncationPermitted)
        {
            return System.Convert.ChangeType(Math.Truncate(ToNumber(value)), target);
        }

        public static object ToObject(object value, VsaEngine engine)
        {
            return value;
        }

        internal static JsValue ToJs(object value)
        {
            return JsValue.FromObject(Conversions, value);
        }

        /// <summary>
        /// A JavaScript value as .NET sees it: host objects as themselves, dates as DateTime, and
        /// JavaScript objects kept as they are, so that a later evaluation reads their members again.
        /// </summary>
        internal static object ToClr(JsValue value)
        {
            return value.IsObject() && !(value is IObjectWrapper) && !(value is JsDate) ? value : value.ToObject();
        }
    }

    /// <summary>
    /// A member named at run time: a Type's static method, an object's property, or an indexed value.
    /// </summary>
    public class LateBinding
    {
        public object obj;

        private readonly string name;

        public LateBinding(string name)
        {
            this.name = name;
        }

        public object Call(object[] arguments, bool construct, bool brackets, VsaEngine engine)
        {
            if (brackets)
            {
                return CallValue(obj, GetNonMissingValue(), arguments, construct, brackets, engine);
            }
            return ((Type)obj).InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static | BindingFlags.DoNotWrapExceptions, null, null, arguments);
        }

        public object GetNonMissingValue()
        {
            return obj.GetType().InvokeMember(name, BindingFlags.GetProperty | BindingFlags.GetField | BindingFlags.Public | BindingFlags.Instance, null, obj, null);
        }

        public static object CallValue(object thisob, object val, object[] arguments, bool construct, bool brackets, VsaEngine engine)
        {
            return val.GetType().InvokeMember("", BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DoNotWrapExceptions, null, val, arguments);
        }
    }
}
