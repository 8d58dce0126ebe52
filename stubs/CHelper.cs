// Plain stand-in for the host's CHelper (the workflow engine is a whole program and is not rebuilt):
// the static methods that CRuleContextJS calls by name, each computed from its arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PrireNor.WFES
{
    public static class CHelper
    {
        private static readonly Dictionary<Tuple<object, object, object>, object> Attributes = new Dictionary<Tuple<object, object, object>, object>();

        public static object isTraceEnabled()
        {
            string folder = Environment.GetEnvironmentVariable("PRIRENOR_TRACE");
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
        }

        public static object trace(object sFileName, object sText)
        {
            if ((bool)isTraceEnabled())
            {
                File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("PRIRENOR_TRACE"), sFileName.ToString()), sText + Environment.NewLine);
            }
            return null;
        }

        public static object setAttrib(object entity, object oEntityKey, object sAttribName, object oAttribValue)
        {
            Attributes[Tuple.Create(entity, oEntityKey, sAttribName)] = oAttribValue;
            return null;
        }

        public static object getAttrib(object entity, object oEntityKey, object sAttribName)
        {
            object value;
            Attributes.TryGetValue(Tuple.Create(entity, oEntityKey, sAttribName), out value);
            return value;
        }

        public static object IsNull(object oValue)
        {
            return oValue == null || oValue is DBNull;
        }

        public static object BAIsInvalidEmail(object strMail)
        {
            return !Regex.IsMatch(strMail.ToString(), @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
        }

        public static object BAEscapeString(object sValue)
        {
            return sValue == null ? null : sValue.ToString().Replace("'", "''");
        }

        public static object logError(object sRule, object error)
        {
            Exception exception = error as Exception;
            string line = "Rule '" + sRule + "' failed: " + (exception != null ? exception.Message : error);
            Console.Error.WriteLine(line);
            return line;
        }

        public static object doWorkItem(object iProcId, object iTaskId)
        {
            return Report("doWorkItem", iProcId, iTaskId);
        }

        public static object doWorkItemById(object iProcId, object iWorkItemId)
        {
            return Report("doWorkItemById", iProcId, iWorkItemId);
        }

        public static object doWorkItemById(object iProcId, object iWorkItemId, object arrTransitionIds)
        {
            return Report("doWorkItemById", iProcId, iWorkItemId, arrTransitionIds);
        }

        public static object setEvent(object oMeOrCredential, object iCaseId, object oEventNameOrId, Hashtable htProperties)
        {
            return Report("setEvent", oMeOrCredential, iCaseId, oEventNameOrId, htProperties);
        }

        public static object suspendProcess(object Me, object iCaseId, object eSuspendResumeOptions)
        {
            return Report("suspendProcess", Me, iCaseId, eSuspendResumeOptions);
        }

        public static object resumeProcess(object Me, object iCaseId, object eSuspendResumeOptions)
        {
            return Report("resumeProcess", Me, iCaseId, eSuspendResumeOptions);
        }

        public static object RaiseCancelEndEvent(object namedCancelEvent)
        {
            return Report("RaiseCancelEndEvent", namedCancelEvent);
        }

        public static object RaiseCancelIntermediateEvent(object namedCancelEvent)
        {
            return Report("RaiseCancelIntermediateEvent", namedCancelEvent);
        }

        public static object RaiseErrorEndEvent(object namedErrorEvent)
        {
            return Report("RaiseErrorEndEvent", namedErrorEvent);
        }

        public static object RaiseErrorIntermediateEvent(object namedErrorEvent)
        {
            return Report("RaiseErrorIntermediateEvent", namedErrorEvent);
        }

        private static object Report(string call, params object[] args)
        {
            Console.WriteLine("host: " + call + "(" + string.Join(", ", args) + ")");
            return null;
        }
    }
}
