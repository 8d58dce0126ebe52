/*
 * Checks how a rule runs. Helpers are callable by their plain names, and reference arguments
 * become named variables of the rule, such as Credential, Me and oDataTable. JSON parameters
 * become objects, and a failing rule is logged and thrown. Tests run one at a time because they
 * swap Console.Out and Console.Error and set a process-wide environment variable.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.JScript;
using PrireNor.Authentication;
using PrireNor.ComponentLibrary;
using PrireNor.PAL;
using PrireNor.WFES;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireNor.ComponentLibrary.Tests
{
    /// <summary>
    /// An empty work item that gives the tests a distinct object for Me, compared by reference.
    /// </summary>
    public class WorkItem : ICAPIWorkItem
    {
    }

    public class RuleTests
    {
        /// <summary>
        /// Builds a table with one string column, "Name", with one row per argument; a DBNull
        /// argument gives an empty cell.
        /// </summary>
        internal static DataTable Table(params object[] names)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            foreach (object name in names)
            {
                table.Rows.Add(name);
            }
            return table;
        }

        /// <summary>
        /// Swaps in a StringWriter through set and returns what the action wrote. The finally block
        /// restores the original writer even if the action throws.
        /// </summary>
        internal static string Captured(Func<TextWriter> get, Action<TextWriter> set, Action action)
        {
            TextWriter original = get();
            StringWriter writer = new StringWriter();
            set(writer);
            try
            {
                action();
            }
            finally
            {
                set(original);
            }
            return writer.ToString();
        }

        [Fact]
        public void RuleCallsHelperByPlainName()
        {
            Assert.Equal("blank", CRuleContextJS.evalRule("BAIsBlank('') ? 'blank' : 'valued'"));
            // JavaScript numbers come back as double, so 1 + 2 gives 3.0.
            Assert.Equal(3.0, CRuleContextJS.processRule("1 + 2"));
        }

        [Fact]
        public void ReferencesAreVariablesOfTheRule()
        {
            CCredential credential = new CCredential();
            WorkItem me = new WorkItem();
            Assert.Same(credential, CRuleContextJS.processRuleWithReference("Credential", credential));
            // Credential is a non-null object and so counts as true, and the very same Me instance
            // is returned.
            Assert.Same(me, CRuleContextJS.processButtonRule("Credential ? Me : null", credential, me));
            Assert.Equal(2.0, CRuleContextJS.processRuleWithReference("oDataTable.Rows.Count", (object)Table("a", "b")));
            // Me can be reassigned inside the rule: 5 + 1 gives 6.0.
            Assert.Equal(6.0, CRuleContextJS.evalRuleWithReference("Me = 5; Me + 1", me));
        }

        [Fact]
        public void UserFieldCodeSeesFieldInfoAndResponse()
        {
            Assert.Equal("f:r", CRuleContextJS.processUserFieldCode("FieldInfo + ':' + FieldResponse", "f", "r", new WorkItem()));
        }

        [Fact]
        public void JsonParametersBecomeObjects()
        {
            // fieldInfo and fi hold the first JSON text, while parameters and par hold the second.
            // Traced: 2 + 2 gives 4, adding fi.name gives "4x", and "x".substr(1) adds "", so the
            // result is "4x".
            Assert.Equal("4x", CRuleContextJS.processUserFieldCode2("parameters.amount + par.amount + fi.name + fieldInfo.name.substr(1)", "{\"name\":\"x\"}", "{\"amount\":2}", null));
            // Parameters that are not JSON are expected to fail with a syntax error rather than
            // produce a value.
            JScriptException error = Assert.Throws<JScriptException>(() => CRuleContextJS.processUserFieldCode2("1", "{}", "alert('x')", null));
            Assert.Contains("Syntax error", error.Message);
        }

        [Fact]
        public void FailingRuleIsLoggedAndThrown()
        {
            JScriptException logged = null;
            // evalRule writes "Rule '<text>' failed: <message>" to the error stream and throws
            // that same text. The rule's own quotes give "Rule 'throw 'no stock'' failed".
            string log = Captured(() => Console.Error, Console.SetError, () => logged = Assert.Throws<JScriptException>(() => CRuleContextJS.evalRule("throw 'no stock'")));
            Assert.Equal("Rule 'throw 'no stock'' failed: no stock", logged.Message);
            Assert.Equal(logged.Message + Environment.NewLine, log);
            // This overload rethrows the thrown value's message without the logging prefix.
            JScriptException original = Assert.Throws<JScriptException>(() => CRuleContextJS.evalRuleWithReference("throw 'no stock'", new IBaseEntity[0], new CCredential()));
            Assert.Equal("no stock", original.Message);
            Assert.Contains("nosuchname is not defined", Assert.Throws<JScriptException>(() => CRuleContextJS.processRule("nosuchname + 1")).Message);
        }

        [Fact]
        public void FntnDeclaresTestMethodWithItsRealSignature()
        {
            MethodInfo method = typeof(DefaultPrirenorFamily).GetMethod("testMethod");
            string parameters = string.Join(",", method.GetParameters().Select(p => p.Name + ":" + p.ParameterType.Name));
            // The expected declaration lists testMethod's parameters as name:TypeName pairs joined
            // by commas, followed by a placeholder comment.
            Assert.StartsWith("public static function testMethod(" + parameters + " /*PARAMETERS HERE*/) {", DefaultPrirenorFamily.Fntn());
        }
    }
}
