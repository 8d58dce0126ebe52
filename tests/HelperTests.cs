/*
 * Checks the helpers that rules call, both from rule text through CRuleContextJS.evalRule and
 * directly as its static methods. The tests cover DBNull and null handling, dates, repeated column
 * values, attributes kept by the host, workflow calls and tracing. Table and Captured from
 * RuleTests build the input data and catch console output.
 */
using System;
using System.IO;
using PrireNor.ComponentLibrary;
using Xunit;

namespace PrireNor.ComponentLibrary.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ValueHelpersTreatDBNullAsNull()
        {
            // For the whole expression to be true, '1' must count as true, '0' as a "no" selection
            // and 'yes' as not true.
            Assert.Equal(true, CRuleContextJS.evalRule("BAIsTrue('1') && BAIsBlank(null) && BAIsFalse(false) && BANoSelected('0') && !BAIsTrue('yes')"));
            Assert.True(CRuleContextJS.BAIsBlank(DBNull.Value));
            Assert.False(CRuleContextJS.BAIsBlank("x"));
            Assert.True(CRuleContextJS.BAContainsString("abc", "b"));
            Assert.False(CRuleContextJS.BAContainsString(DBNull.Value, "b"));
            Assert.Equal(true, CRuleContextJS.BABeginString("abc", "a"));
            // A DBNull prefix is expected to give false rather than throw.
            Assert.Equal(false, CRuleContextJS.BABeginString("abc", DBNull.Value));
            Assert.True(CRuleContextJS.BAYesSelected(1.0));
            Assert.False(CRuleContextJS.BAYesSelected(DBNull.Value));
            Assert.True(CRuleContextJS.BAIsTrue("True"));
            Assert.False(CRuleContextJS.BAIsFalse(DBNull.Value));
            Assert.Equal(0, CRuleContextJS.BANullToInt(DBNull.Value));
            Assert.Equal("", CRuleContextJS.BANullToString(null));
        }

        [Fact]
        public void DateHelpers()
        {
            Assert.Equal(2024.0, CRuleContextJS.evalRule("BADate(\"2024\", \"5\", \"1\").getFullYear()"));
            // The month is given as 5 and gives May, so the month is one-based, unlike
            // JavaScript's Date constructor. String and number arguments may be mixed.
            Assert.Equal(new DateTime(2024, 5, 1), CRuleContextJS.BADate("2024", 5.0, "1"));
            // BANow is expected to carry no time of day, because it must equal DateTime.Today.
            Assert.Equal(DateTime.Today, CRuleContextJS.BANow());
        }

        [Fact]
        public void IsAttributeRepeatedIgnoresNulls()
        {
            Assert.True(CRuleContextJS.IsAttributeRepeated(RuleTests.Table("a", "b", "a"), "Name"));
            Assert.False(CRuleContextJS.IsAttributeRepeated(RuleTests.Table("a", "b"), "Name"));
            // The two DBNull cells do not count as a repeat, so only equal non-null values do.
            Assert.False(CRuleContextJS.IsAttributeRepeated(RuleTests.Table(DBNull.Value, "a", DBNull.Value), "Name"));
            // The cast to object picks the overload that exposes its reference to the rule as
            // oDataTable, as in RuleTests.
            Assert.Equal(true, CRuleContextJS.processRuleWithReference("IsAttributeRepeated(oDataTable, 'Name')", (object)RuleTests.Table("b", "b")));
        }

        [Fact]
        public void HostAttributesAndTextHelpers()
        {
            Assert.Equal("Ann", CRuleContextJS.evalRule("setAttrib('Customer', 1, 'Name', 'Ann'); getAttrib('Customer', 1, 'Name')"));
            // Attribute keys are compared by Equals on a tuple of objects. The rule's number 3 and
            // the string '3' are different keys, so the second lookup gives null, which the
            // concatenation prints as "null".
            Assert.Equal("Bob|null", CRuleContextJS.evalRule("setAttrib(3, 1, 'Name', 'Bob'); getAttrib(3, 1, 'Name') + '|' + getAttrib('3', 1, 'Name')"));
            // 'a@b' is invalid because the pattern needs a dot after the @. The single quote in
            // O'Brien is doubled.
            Assert.Equal("false true O''Brien true", CRuleContextJS.evalRule("[BAIsInvalidEmail('a@b.com'), BAIsInvalidEmail('a@b'), BAEscapeString(\"O'Brien\"), IsNull(null)].join(' ')"));
            Assert.False(CRuleContextJS.BAIsInvalidEmail(DBNull.Value));
        }

        [Fact]
        public void WorkflowCallsReachTheHost()
        {
            string output = RuleTests.Captured(() => Console.Out, Console.SetOut, () => CRuleContextJS.evalRule("suspendProcess(null, 7, 0); doWorkItemById(1, 2)"));
            // The host stub joins its arguments with ", ", so the null credential prints as
            // nothing, giving "(, 7, 0)".
            Assert.Equal("host: suspendProcess(, 7, 0)" + Environment.NewLine + "host: doWorkItemById(1, 2)" + Environment.NewLine, output);
        }

        [Fact]
        public void TraceWritesAndTraceStateIsKept()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("PRIRENOR_TRACE", folder);
            // trace appends the text and a newline to a file named by its first argument, inside
            // the folder that PRIRENOR_TRACE names.
            Assert.Equal(true, CRuleContextJS.evalRule("trace('rules.log', 'hello'); isTraceEnabled()"));
            Assert.Equal("hello" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "rules.log")));
            Environment.SetEnvironmentVariable("PRIRENOR_TRACE", null);
            // The stub's own check would now give false, so the expected true must come from trace
            // state that CRuleContextJS kept from the earlier rule.
            Assert.Equal(true, CRuleContextJS.isTraceEnabled());
        }
    }
}
