// Stand-in for Windows PowerShell's hosting assembly (System.Management.Automation): only the
// hosting types MiraRio's Connect.cs calls. Commands run in Engine.cs against the stand-in tenant file.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security;

namespace System.Management.Automation
{
    public sealed class PSCredential
    {
        internal readonly string UserName;
        internal readonly SecureString Password;
        public PSCredential(string userName, SecureString password) { UserName = userName; Password = password; }
        internal string PlainPassword { get { return Password == null ? null : new NetworkCredential(UserName, Password).Password; } }
    }

    public class PSObject
    {
        internal readonly object BaseObject;
        /// <summary>
        /// This constructor is internal here, whereas PSObject in PowerShell has public
        /// constructors.
        /// </summary>
        internal PSObject(object value) { BaseObject = value; }
        public override string ToString()
        {
            var bag = BaseObject as IDictionary<string, object>;
            if (bag == null) return BaseObject == null ? string.Empty : BaseObject.ToString();
            return "@{" + string.Join("; ", bag.Select(p => p.Key + "=" + p.Value)) + "}";
        }
    }

    public class PSSnapInInfo { internal PSSnapInInfo() { } }

    public class RuntimeException : SystemException { public RuntimeException(string message) : base(message) { } }
    public class CmdletInvocationException : RuntimeException { public CmdletInvocationException(string message) : base(message) { } }
    public class CommandNotFoundException : RuntimeException { public CommandNotFoundException(string message) : base(message) { } }

    public sealed class PSCommand
    {
        internal readonly List<Command> Items = new List<Command>();
        public PSCommand AddCommand(Command command) { Items.Add(command); return this; }
        public void Clear() { Items.Clear(); }
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly PSCommand commands = new PSCommand();
        internal readonly List<RuntimeException> Errors = new List<RuntimeException>();
        private PowerShell() { }
        public static PowerShell Create() { return new PowerShell(); }
        public Runspace Runspace { get; set; }
        public PSCommand Commands { get { return commands; } }
        public PowerShell AddScript(string script) { commands.AddCommand(new Command(script, true)); return this; }
        public PowerShell AddCommand(string cmdlet) { commands.AddCommand(new Command(cmdlet)); return this; }
        public PowerShell AddParameter(string parameterName, object value) { commands.Items[commands.Items.Count - 1].Parameters.Add(parameterName, value); return this; }
        public Collection<PSObject> Invoke()
        {
            if (Runspace == null) Runspace = new Runspace();
            // Script errors collect in the internal Errors list, whereas PowerShell reports them
            // through Streams.Error.
            return Engine.Invoke(Runspace, commands.Items, Errors);
        }
        /// <summary>
        /// Does nothing here, while PowerShell's Dispose releases the instance's resources.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class RunspaceInvoke : IDisposable
    {
        private readonly Runspace runspace = new Runspace();
        public RunspaceInvoke() { }
        public Collection<PSObject> Invoke(string script)
        {
            return Engine.Invoke(runspace, new List<Command> { new Command(script, true) }, new List<RuntimeException>());
        }
        public void Dispose() { }
    }
}
