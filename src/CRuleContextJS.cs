/*
 * Runs rule text as JScript code and supplies the helper functions those rules call. Each public
 * rule entry point packs its arguments into parallel name, type and value arrays. EvaluateRule
 * passes them to PushRuleFrame, which builds a fresh VsaEngine and pushes a static-method stack
 * frame whose locals carry those names, so the rule text can refer to Me, Credential and the rest
 * directly. The rule is evaluated in that engine, failures are reported through CHelper's
 * logError, and the frame is popped on every exit path. Most other public members forward by name
 * to static CHelper methods through CallHelper, while the BA functions test or convert values with
 * JScript's loose equality.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;

using PrireNor.Authentication;
using PrireNor.PAL;
using PrireNor.UI.Util;
using PrireNor.Util;
using PrireNor.WFES;

using JSConvert = Microsoft.JScript.Convert;


namespace PrireNor.ComponentLibrary
{

    /// <summary>
    /// This class represents the parent class used to execute rules in JavaScript
    /// </summary>
    [Serializable]
    public class CRuleContextJS
    {
        private static object EntityArray;

        /// <summary>
        /// Cache for isTraceEnabled: the flag records that CHelper has already been asked, and the
        /// field below holds its answer. Nothing in this class clears them, so the first answer is
        /// reused for as long as the static fields live.
        /// </summary>
        private static bool internalIsTraceEnabledSet = false;
        private static object internalIsTraceEnabled;

        public static void testMethod(ICAPIWorkItem Me, CButtonInfo BAButtonInfo)
        {
        }

        /// <summary>
        /// The rule text itself becomes local 0 (sRule) and Me becomes local 1, so the script can
        /// read both by name. A failure is rethrown as the value returned by logError.
        /// </summary>
        public static object evalRuleWithReference(object sRule, ICAPIWorkItem Me)
        {
            return EvaluateRule(
                new string[] { "sRule", "Me" },
                new Type[] { typeof(object), typeof(ICAPIWorkItem) },
                new object[] { sRule, Me },
                true);
        }

        public static object evalRuleWithReference(object sRule, CCredential Credential)
        {
            return EvaluateRule(
                new string[] { "sRule", "Credential" },
                new Type[] { typeof(object), typeof(CCredential) },
                new object[] { sRule, Credential },
                true);
        }

        public static object evalRuleWithReference(object sRule, IBaseEntity[] EntityArray)
        {
            return EvaluateRule(
                new string[] { "sRule", "EntityArray" },
                new Type[] { typeof(object), typeof(IBaseEntity[]) },
                new object[] { sRule, EntityArray },
                true);
        }

        /// <summary>
        /// Unlike the other entry points, this one passes false, so a failing rule rethrows the
        /// original JScript error value instead of the value returned by logError.
        /// </summary>
        public static object evalRuleWithReference(object sRule, IBaseEntity[] EntityArray, CCredential Credential)
        {
            return EvaluateRule(
                new string[] { "sRule", "EntityArray", "Credential" },
                new Type[] { typeof(object), typeof(IBaseEntity[]), typeof(CCredential) },
                new object[] { sRule, EntityArray, Credential },
                false);
        }

        public static object evalRule(object sRule)
        {
            return EvaluateRule(
                new string[] { "sRule" },
                new Type[] { typeof(object) },
                new object[] { sRule },
                true);
        }

        public static object processRuleWithReference(object sRule, ICAPIWorkItem Me, IXPathable RuleContext)
        {
            return EvaluateRule(
                new string[] { "sRule", "Me", "RuleContext" },
                new Type[] { typeof(object), typeof(ICAPIWorkItem), typeof(IXPathable) },
                new object[] { sRule, Me, RuleContext },
                true);
        }

        public static object processRuleWithReference(object sRule, ICAPIWorkItem Me, IXPathable RuleContext, CCredential Credential)
        {
            return EvaluateRule(
                new string[] { "sRule", "Me", "RuleContext", "Credential" },
                new Type[] { typeof(object), typeof(ICAPIWorkItem), typeof(IXPathable), typeof(CCredential) },
                new object[] { sRule, Me, RuleContext, Credential },
                true);
        }

        public static object processRuleWithReference(object sRule, ICAPIWorkItem Me)
        {
            return EvaluateRule(
                new string[] { "sRule", "Me" },
                new Type[] { typeof(object), typeof(ICAPIWorkItem) },
                new object[] { sRule, Me },
                true);
        }

        /// <summary>
        /// oDataTable is typed as object, so the rule reaches its members only through JScript late
        /// binding.
        /// </summary>
        public static object processRuleWithReference(object sRule, object oDataTable)
        {
            return EvaluateRule(
                new string[] { "sRule", "oDataTable" },
                new Type[] { typeof(object), typeof(object) },
                new object[] { sRule, oDataTable },
                true);
        }

        public static object processRuleWithReference(object sRule, CCredential Credential)
        {
            return EvaluateRule(
                new string[] { "sRule", "Credential" },
                new Type[] { typeof(object), typeof(CCredential) },
                new object[] { sRule, Credential },
                true);
        }

        public static object processRuleWithReference(object sRule, CCredential Credential, ICAPIWorkItem Me)
        {
            return EvaluateRule(
                new string[] { "sRule", "Credential", "Me" },
                new Type[] { typeof(object), typeof(CCredential), typeof(ICAPIWorkItem) },
                new object[] { sRule, Credential, Me },
                true);
        }

        public static object processUserFieldCode(object sRule, object FieldInfo, object FieldResponse, object Me)
        {
            return EvaluateRule(
                new string[] { "sRule", "FieldInfo", "FieldResponse", "Me" },
                new Type[] { typeof(object), typeof(object), typeof(object), typeof(object) },
                new object[] { sRule, FieldInfo, FieldResponse, Me },
                true);
        }

        /// <summary>
        /// Builds the frame directly instead of calling EvaluateRule, because two locals must be
        /// replaced before the rule runs: fieldInfo (slot 1) and parameters (slot 2) arrive as JSON
        /// text and are turned into script objects. The slot numbers follow the order of the names
        /// array below, so reordering the names breaks the replacement.
        /// </summary>
        public static object processUserFieldCode2(object sRule, object fieldInfo, object parameters, object Me)
        {
            VsaEngine engine = PushRuleFrame(
                new string[] { "sRule", "fieldInfo", "parameters", "Me" },
                new Type[] { typeof(object), typeof(object), typeof(object), typeof(object) },
                new object[] { sRule, fieldInfo, parameters, Me });
            try
            {
                try
                {
                    // Convert json string into a json object
                    object parsedParameters = Eval.JScriptEvaluate("var par = " + ToJsonText(GetLocals(engine)[2]) + "; par", null, engine);
                    GetLocals(engine)[2] = parsedParameters;
                    object parsedFieldInfo = Eval.JScriptEvaluate("var fi = " + ToJsonText(GetLocals(engine)[1]) + "; fi", null, engine);
                    GetLocals(engine)[1] = parsedFieldInfo;
                    // Runs only after both replacements, so the rule sees fieldInfo and parameters
                    // as objects, not as strings.
                    return Eval.JScriptEvaluate(sRule, engine);
                }
                catch (Exception ex)
                {
                    // A JSON text rejected by ToJsonText raises a SyntaxError inside this try, so
                    // it is logged and rethrown like a rule failure.
                    throw LogRuleError(sRule, ex, engine, true);
                }
            }
            finally
            {
                engine.PopScriptObject();
            }
        }

        public static object processButtonRule(object sRule, CCredential Credential, ICAPIWorkItem Me)
        {
            return EvaluateRule(
                new string[] { "sRule", "Credential", "Me" },
                new Type[] { typeof(object), typeof(CCredential), typeof(ICAPIWorkItem) },
                new object[] { sRule, Credential, Me },
                true);
        }

        public static object processRule(object sRule)
        {
            return EvaluateRule(
                new string[] { "sRule" },
                new Type[] { typeof(object) },
                new object[] { sRule },
                true);
        }

        public static object isTraceEnabled()
        {
            // Only the first call reaches CHelper; later calls return the cached answer, even if
            // that answer was null.
            if (internalIsTraceEnabledSet) return internalIsTraceEnabled;
            internalIsTraceEnabled = CallHelper("isTraceEnabled");
            internalIsTraceEnabledSet = true;
            return internalIsTraceEnabled;
        }

        public static object setAttrib(int iEntityId, object oEntityKey, object sAttribName, object oAttribValue)
        {
            return CallHelper("setAttrib", iEntityId, oEntityKey, sAttribName, oAttribValue);
        }

        public static object setAttrib(string sEntityName, object oEntityKey, object sAttribName, object oAttribValue)
        {
            return CallHelper("setAttrib", sEntityName, oEntityKey, sAttribName, oAttribValue);
        }

        public static object getAttrib(int iEntityId, object oEntityKey, object sAttribName)
        {
            return CallHelper("getAttrib", iEntityId, oEntityKey, sAttribName);
        }

        public static object getAttrib(string sEntityName, object oEntityKey, object sAttribName)
        {
            return CallHelper("getAttrib", sEntityName, oEntityKey, sAttribName);
        }


        public static object IsNull(object oValue)
        {
            return CallHelper("IsNull", oValue);
        }


        public static object doWorkItem(object iProcId, object iTaskId)
        {
            return CallHelper("doWorkItem", iProcId, iTaskId);
        }

        public static object doWorkItemById(object iProcId, object iWorkItemId)
        {
            return CallHelper("doWorkItemById", iProcId, iWorkItemId);
        }

        public static object doWorkItemById(object iProcId, object iWorkItemId, object arrTransitionIds)
        {
            return CallHelper("doWorkItemById", iProcId, iWorkItemId, arrTransitionIds);
        }

        public static object setEvent(object oMeOrCredential, object iCaseId, object oEventNameOrId, Hashtable htProperties)
        {
            return CallHelper("setEvent", oMeOrCredential, iCaseId, oEventNameOrId, htProperties);
        }

        public static object suspendProcess(object Me, object iCaseId, object eSuspendResumeOptions)
        {
            return CallHelper("suspendProcess", Me, iCaseId, eSuspendResumeOptions);
        }

        public static object resumeProcess(object Me, object iCaseId, object eSuspendResumeOptions)
        {
            return CallHelper("resumeProcess", Me, iCaseId, eSuspendResumeOptions);
        }

        public static object trace(object sFileName, object sText)
        {
            return CallHelper("trace", sFileName, sText);
        }

        public static object RaiseCancelEndEvent(object namedCancelEvent)
        {
            return CallHelper("RaiseCancelEndEvent", namedCancelEvent);
        }

        public static object RaiseCancelIntermediateEvent(object namedCancelEvent)
        {
            return CallHelper("RaiseCancelIntermediateEvent", namedCancelEvent);
        }

        public static object RaiseErrorEndEvent(object namedErrorEvent)
        {
            return CallHelper("RaiseErrorEndEvent", namedErrorEvent);
        }

        public static object RaiseErrorIntermediateEvent(object namedErrorEvent)
        {
            return CallHelper("RaiseErrorIntermediateEvent", namedErrorEvent);
        }

        /// <summary>
        /// Check that a string is valued or not
        /// </summary>
        /// <param name="oValue">String to check</param>
        /// <returns>True if blank, false if valued</returns>
        public static bool BAIsBlank(object oValue)
        {
            // Null or DBNull counts as blank.
            if (IsNullOrDBNull(oValue))
            {
                return true;
            }
            else
            {
                try
                {
                    // Any other value is blank only when its string form is empty, so 0 or a space
                    // is valued.
                    if (oValue.ToString().Length == 0)
                        return true;
                }
                catch (Exception)
                {
                    // A value whose ToString throws is treated as valued, not blank.
                    return false;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns false when either argument is null or DBNull. Otherwise it uses String.IndexOf,
        /// so an empty search string always matches: ("abc", "") gives true.
        /// </summary>
        public static bool BAContainsString(object sValue, object sSearchString)
        {
            if (IsNullOrDBNull(sValue))
                return false;

            else if (IsNullOrDBNull(sSearchString))
                return false;

            else if (sValue.ToString().IndexOf(JSConvert.ToString(sSearchString, true)) >= 0)
                return true;

            else
                return false;
        }

        /// <summary>
        /// Same null handling as BAContainsString but returns the result boxed as object. An empty
        /// prefix matches any non-null value.
        /// </summary>
        public static object BABeginString(object sValue, object sSearchString)
        {
            if (IsNullOrDBNull(sValue))
                return false;

            else if (IsNullOrDBNull(sSearchString))
                return false;

            else
                return (sValue.ToString().StartsWith(JSConvert.ToString(sSearchString, true)));
        }

        /// <summary>
        /// Return true if value 1
        /// </summary>
        /// <param name="bValue">String to check</param>
        /// <returns>True if value = 1, false otherwise.</returns>
        public static bool BAYesSelected(object bValue)
        {
            // JScript loose equality means 1, 1.0 and the string "1" all count as selected.
            if (IsNullOrDBNull(bValue))
                return false;
            else
                return Equality.JScriptEquals(bValue, 1);
        }

        /// <summary>
        /// Return true if value 0
        /// </summary>
        /// <param name="bValue">String to check</param>
        /// <returns>True if value = 0, false otherwise.</returns>
        public static bool BANoSelected(object bValue)
        {
            // Loose equality, so 0 and the string "0" both count; null and DBNull are neither yes
            // nor no.
            if (IsNullOrDBNull(bValue))
                return false;
            else
                return Equality.JScriptEquals(bValue, 0);
        }

        public static bool BAIsInvalidEmail(object bValue)
        {
            if (IsNullOrDBNull(bValue))
                return false;

            // The helper's result is converted with JScript boolean rules, so any truthy return
            // counts as invalid. Null or DBNull is reported as not invalid.
            if (JSConvert.ToBoolean(CallHelper("BAIsInvalidEmail", bValue), true))
                return true;
            else
                return false;

        }

        public static object BANow()
        {
            // Current local date with the time cut to midnight.
            return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
        }

        public static object BADate(object year, object month, object day)
        {
            // Each part is coerced to Int32 first; an out-of-range part such as month 13 makes the
            // DateTime constructor throw ArgumentOutOfRangeException.
            return new DateTime(ToInteger(year), ToInteger(month), ToInteger(day), 0, 0, 0);
        }

        public static bool BAIsTrue(object bValue)
        {
            // Accepts 1, the exact string "True" or true, each compared loosely, so "1" also
            // passes.
            if (IsNullOrDBNull(bValue))
                return false;
            else
                return (Equality.JScriptEquals(bValue, 1) || Equality.JScriptEquals(bValue, "True") || Equality.JScriptEquals(bValue, true));
        }

        public static object BANullToInt(object value)
        {
            // Only null or DBNull is replaced; any other value is returned unconverted, so "abc"
            // stays "abc".
            if (IsNullOrDBNull(value))
            {
                value = 0;
            }
            return value;
        }

        public static object BANullToString(object value)
        {
            if (IsNullOrDBNull(value))
            {
                // Same rule as BANullToInt: non-null values are returned as they are, not turned
                // into strings.
                value = "";
            }
            return value;
        }

        public static bool BAIsFalse(object bValue)
        {
            // Mirror of BAIsTrue with 0, "False" and false. A null value is neither true nor
            // false.
            if (IsNullOrDBNull(bValue))
                return false;
            else
                return (Equality.JScriptEquals(bValue, 0) || Equality.JScriptEquals(bValue, "False") || Equality.JScriptEquals(bValue, false));
        }

        public static object BAEscapeString(object sValue)
        {
            return CallHelper("BAEscapeString", sValue);
        }

        public static bool IsAttributeRepeated(object oDataTable, object sAtrribute)
        {
            bool bRepeated = false;
            // Compares every pair of rows i<j on the named column, skipping null or DBNull cells.
            // For cells [5, null, "5"], rows 0 and 2 are loosely equal, so the result is true.
            // Each row-count and cell read builds a new engine through late binding.
            for (int i = 0; i < GetRowCount(oDataTable); i++)
            {
                if (!IsNullOrDBNull(GetCellValue(oDataTable, i, sAtrribute)))
                {
                    for (int j = i + 1; j < GetRowCount(oDataTable); j++)
                    {
                        if (!IsNullOrDBNull(GetCellValue(oDataTable, j, sAtrribute)))
                        {
                            if (Equality.JScriptEquals(GetCellValue(oDataTable, i, sAtrribute), GetCellValue(oDataTable, j, sAtrribute)))
                            {
                                bRepeated = true;
                                // Leaves only the inner loop; the outer loop keeps scanning, but
                                // the result cannot change back to false.
                                break;
                            }
                        }
                    }
                }
            }
            return bRepeated;
        }

        private static VsaEngine CreateEngine()
        {
            // Each call creates a separate engine tied to this class's type, so evaluations share
            // no script globals.
            return VsaEngine.CreateEngineWithType(typeof(CRuleContextJS).TypeHandle);
        }

        /// <summary>
        /// names, types and values must be parallel arrays of the same length, with the rule text
        /// first; the rule is read from values[0].
        /// </summary>
        private static object EvaluateRule(string[] names, Type[] types, object[] values, bool throwLoggedError)
        {
            object sRule = values[0];
            VsaEngine engine = PushRuleFrame(names, types, values);
            try
            {
                try
                {
                    return Eval.JScriptEvaluate(sRule, engine);
                }
                catch (Exception ex)
                {
                    // LogRuleError returns the exception instead of throwing it, so the throw
                    // happens here and the finally still runs.
                    throw LogRuleError(sRule, ex, engine, throwLoggedError);
                }
            }
            finally
            {
                // Pops the frame pushed by PushRuleFrame on both the success and the failure path.
                engine.PopScriptObject();
            }
        }

        /// <summary>
        /// Declares one JScript local per name, using slot i and the matching static type, then
        /// fills the slots in the same order from values.
        /// </summary>
        private static VsaEngine PushRuleFrame(string[] names, Type[] types, object[] values)
        {
            VsaEngine engine = CreateEngine();
            JSLocalField[] fields = new JSLocalField[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                fields[i] = new JSLocalField(names[i], types[i].TypeHandle, i);
            }
            // Pushes a frame that looks like a static method of this class, which is what exposes
            // the named locals to Eval.
            StackFrame.PushStackFrameForStaticMethod(typeof(CRuleContextJS).TypeHandle, fields, engine);
            object[] locals = GetLocals(engine);
            for (int i = 0; i < values.Length; i++)
            {
                locals[i] = values[i];
            }
            return engine;
        }

        private static object[] GetLocals(VsaEngine engine)
        {
            // The frame pushed by PushRuleFrame is the top script object, so this must be called
            // before PopScriptObject.
            return ((StackFrame)engine.ScriptObjectStackTop()).localVars;
        }

        /// <summary>
        /// Converts the .NET exception into the JScript value a script catch would see, passes it
        /// and the rule text to CHelper's logError, and builds a JScript throw from either that
        /// logged result or the raw error value.
        /// </summary>
        private static Exception LogRuleError(object sRule, Exception exception, VsaEngine engine, bool throwLoggedError)
        {
            object error = Try.JScriptExceptionValue(exception, engine);
            object loggedError = CallHelper("logError", sRule, error);
            return Throw.JScriptThrow(throwLoggedError ? loggedError : error);
        }

        /// <summary>
        /// Calls a static CHelper method by name through late binding on the CHelper type, so the
        /// overload is chosen at run time from the arguments passed.
        /// </summary>
        private static object CallHelper(string methodName, params object[] args)
        {
            VsaEngine engine = CreateEngine();
            LateBinding binding = new LateBinding(methodName);
            binding.obj = JSConvert.ToObject(typeof(CHelper), engine);
            return binding.Call(args, false, false, engine);
        }

        /// <summary>
        /// Turns the value into its string form and checks that it has JSON structure before
        /// returning it unchanged.
        /// </summary>
        private static string ToJsonText(object value)
        {
            string text = JSConvert.ToString(value, true);
            // Step 1 replaces every JSON escape sequence with '@', so escaped quotes cannot end a
            // string early.
            string structure = Regex.Replace(text, @"\\(?:[""\\/bfnrt]|u[0-9a-fA-F]{4})", "@");
            // Step 2 collapses each string, true, false, null and number token into ']'.
            structure = Regex.Replace(structure, @"""[^""\\\n\r]*""|true|false|null|-?\d+(?:\.\d*)?(?:[eE][+\-]?\d+)?", "]");
            // Step 3 removes open brackets that follow the start, a colon or a comma. For
            // {"a":[1,2]}, step 2 gives {]:[],]]} and this step gives {]],]]}.
            structure = Regex.Replace(structure, @"(?:^|:|,)(?:\s*\[)+", "");
            // Only brackets, colons, commas, braces and whitespace may remain. Any leftover
            // identifier, such as a function call, fails here.
            if (!Regex.IsMatch(structure, @"^[\],:{}\s]*$"))
                throw new JScriptException(JSError.SyntaxError);
            return text;
        }

        private static bool IsNullOrDBNull(object value)
        {
            // Uses JScript loose equality against DBNull.Value instead of a reference check.
            return Equality.JScriptEquals(value, DBNull.Value);
        }

        private static int ToInteger(object value)
        {
            // Converts to Int32 using JScript's implicit coercion rules.
            return (int)JSConvert.Coerce2(value, System.TypeCode.Int32, false);
        }

        /// <summary>
        /// Reads oDataTable.Rows.Count by late binding and returns it as a JScript number.
        /// </summary>
        private static double GetRowCount(object oDataTable)
        {
            VsaEngine engine = CreateEngine();
            LateBinding rowsBinding = new LateBinding("Rows");
            rowsBinding.obj = JSConvert.ToObject(oDataTable, engine);
            LateBinding countBinding = new LateBinding("Count");
            countBinding.obj = JSConvert.ToObject(rowsBinding.GetNonMissingValue(), engine);
            return JSConvert.ToNumber(countBinding.GetNonMissingValue());
        }

        /// <summary>
        /// Evaluates oDataTable.Rows[rowIndex][sAtrribute] by late binding. The Rows collection is
        /// fetched first so it can act as the 'this' object for the final indexer call.
        /// </summary>
        private static object GetCellValue(object oDataTable, int rowIndex, object sAtrribute)
        {
            VsaEngine engine = CreateEngine();
            LateBinding rowsBinding = new LateBinding("Rows");
            rowsBinding.obj = JSConvert.ToObject(oDataTable, engine);
            object rows = rowsBinding.GetNonMissingValue();
            // The true argument makes this an indexer call on Rows, not a method call, which
            // yields the row.
            object row = rowsBinding.Call(new object[] { rowIndex }, false, true, engine);
            // Indexes the row by the column name or index given in sAtrribute.
            return LateBinding.CallValue(rows, row, new object[] { sAtrribute }, false, true, engine);
        }

    }
}
