// Stand-in for Windows PowerShell's hosting assembly (System.Management.Automation.Runspaces):
// only the runspace types MiraRio's Connect.cs calls.
using System;
using System.Collections.Generic;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        private RunspaceConfiguration() { }
        public static RunspaceConfiguration Create() { return new RunspaceConfiguration(); }
        // Snap-ins are not gated: every stand-in cmdlet is available, as with module auto-loading.
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning) { warning = null; return new PSSnapInInfo(); }
    }

    public class PSSnapInException : RuntimeException { public PSSnapInException(string message) : base(message) { } }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The configuration argument is ignored in this stub, unlike PowerShell, where the
        /// runspace is built from it.
        /// </summary>
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration) { return new Runspace(); }
    }

    public class Runspace : IDisposable
    {
        internal string MsolLogin;   // set by Connect-MsolService
        internal string SpoLogin;    // set by Connect-SPOService
        internal Runspace() { }
        /// <summary>
        /// Open and Dispose do nothing in this stub, unlike PowerShell, where Open opens the
        /// runspace and Dispose closes it.
        /// </summary>
        public void Open() { }
        public void Dispose() { }
    }

    public sealed class CommandParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();
        internal CommandParameterCollection() { }
        public void Add(string name, object value) { Items.Add(new KeyValuePair<string, object>(name, value)); }
    }

    public sealed class Command
    {
        internal readonly string Text;
        internal readonly bool IsScript;
        private readonly CommandParameterCollection parameters = new CommandParameterCollection();
        public Command(string command) : this(command, false) { }
        internal Command(string command, bool isScript) { Text = command; IsScript = isScript; }
        public CommandParameterCollection Parameters { get { return parameters; } }
    }
}
