/*
 * Checks the service plug-in without any server. Each test sends one request through HandleRequest
 * and collects the texts its Result and SetError events deliver. xUnit builds a new plug-in and
 * new lists for each test.
 */
using System.Collections.Generic;
using Xunit;

namespace PluginTests
{
    public class ServicePluginTests
    {
        readonly List<string> results = new List<string>();
        readonly List<string> errors = new List<string>();
        readonly SBPIServicePlugin.SBPIServicePlugin plugin = new SBPIServicePlugin.SBPIServicePlugin();

        public ServicePluginTests()
        {
            plugin.Result += results.Add;
            plugin.SetError += errors.Add;
        }

        [Fact]
        public void DoSomethingReportsAllThreeValues()
        {
            // All three values must appear in the single result text, the string in quotes.
            plugin.HandleRequest("DoSomething", "{\"myNumber\":7,\"myFloat\":2.5,\"myString\":\"abc\"}");

            Assert.Empty(errors);
            string result = Assert.Single(results);
            Assert.Contains("myNumber = 7", result);
            Assert.Contains("myFloat = 2.5", result);
            Assert.Contains("myString = \"abc\"", result);
        }

        [Fact]
        public void DoSomethingToElementReportsTheGuid()
        {
            plugin.HandleRequest("DoSomethingToElement", "{\"elementGUID\":\"{A1}\"}");

            Assert.Empty(errors);
            Assert.EndsWith("with GUID: {A1}", Assert.Single(results));
        }

        [Fact]
        public void UnknownMethodSetsAnErrorAndNoResult()
        {
            // An unknown method name gives exactly one error and no result.
            plugin.HandleRequest("Nothing", "{}");

            Assert.Equal("Unknown method: Nothing", Assert.Single(errors));
            Assert.Empty(results);
        }
    }
}
