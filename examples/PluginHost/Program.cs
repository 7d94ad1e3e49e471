// An example of the host that loads these plug-ins, which is not part of this project. It creates
// one plug-in, prints every callback as one line, and reads one call a line from standard input:
// a method name, a space, and the JSON parameter string.
using System;
using System.Reflection;

namespace PluginHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // call is set in each mode branch to a delegate that sends a method name and its JSON
            // parameters to the chosen plug-in. The usage branch returns before the read loop, so
            // call is always set when the loop runs.
            Action<string, string> call;
            if (args.Length == 1 && args[0] == "integration")
            {
                var plugin = new SBPIIntegrationPlugin.SBPIIntegrationPlugin();
                plugin.AddProperty += (index, id, value) => Console.WriteLine("AddProperty " + index + " " + id + " = " + value);
                plugin.AddBinaryProperty += (index, data, size) => Console.WriteLine("AddBinaryProperty " + index + " " + size + " bytes");
                plugin.SetError += message => Console.WriteLine("SetError " + message);
                plugin.SetErrorCode += code => Console.WriteLine("SetErrorCode " + code);
                plugin.LogMessage += (level, message) => Console.WriteLine("LogMessage " + level + " " + message);
                call = (method, parameters) =>
                {
                    // Only a public method with exactly one string parameter matches. A misspelled
                    // name or another signature prints "No such method" and the loop goes on.
                    MethodInfo member = typeof(SBPIIntegrationPlugin.SBPIIntegrationPlugin).GetMethod(method, new[] { typeof(string) });
                    if (member == null)
                    {
                        Console.WriteLine("No such method: " + method);
                        return;
                    }
                    try
                    {
                        member.Invoke(plugin, new object[] { parameters });
                    }
                    catch (TargetInvocationException e)
                    {
                        // Invoke wraps the plug-in's own exception in TargetInvocationException,
                        // so the inner message is printed, and the next line is still read.
                        Console.WriteLine("Exception " + e.InnerException.Message);
                    }
                };
            }
            else if (args.Length == 1 && args[0] == "service")
            {
                var plugin = new SBPIServicePlugin.SBPIServicePlugin();
                plugin.Result += result => Console.WriteLine("Result " + result);
                plugin.SetError += message => Console.WriteLine("SetError " + message);
                plugin.SetErrorCode += code => Console.WriteLine("SetErrorCode " + code);
                plugin.LogMessage += (level, message) => Console.WriteLine("LogMessage " + level + " " + message);
                call = (method, parameters) =>
                {
                    try
                    {
                        // SetConfiguration goes to its own method. Every other name becomes the
                        // request name passed to HandleRequest, so unknown names are left to the
                        // plug-in to report.
                        if (method == "SetConfiguration")
                            plugin.SetConfiguration(parameters);
                        else
                            plugin.HandleRequest(method, parameters);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception " + e.Message);
                    }
                };
            }
            else
            {
                Console.Error.WriteLine("usage: PluginHost.exe integration|service < calls");
                // Exit code 2 means a missing or unknown mode; 0 is returned once input ends.
                return 2;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank and whitespace-only lines are skipped rather than sent as an empty method
                // name.
                if (line.Trim() == "")
                    continue;
                int space = line.IndexOf(' ');
                // The line is split at the first space only, so the JSON may itself contain
                // spaces. A bare name such as "GetIcon" is called with "{}".
                call(space < 0 ? line : line.Substring(0, space), space < 0 ? "{}" : line.Substring(space + 1));
            }
            return 0;
        }
    }
}
