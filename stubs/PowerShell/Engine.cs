// Stand-in for Windows PowerShell's engine with the MSOnline and SharePoint Online admin modules:
// runs only the command shapes MiraRio's Connect.cs sends, against the stand-in tenant XML file
// named by the environment setting SPO_STANDIN_TENANT.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Xml.Linq;

namespace System.Management.Automation
{
    internal static class Engine
    {
        private const string AdminRoleId = "62e90394-69f5-4237-9190-012177145e10";
        private const string MembershipClaim = "i:0#.f|membership|";

        private sealed class Stage { public string Name; public List<KeyValuePair<string, object>> Named = new List<KeyValuePair<string, object>>(); public List<object> Positional = new List<object>(); }
        private sealed class VarRef { public string Prop; }
        private sealed class Block { public string Text; }
        private struct Tok { public char Kind; public string Text; public Tok(char k, string t) { Kind = k; Text = t; } }

        internal static Collection<PSObject> Invoke(Runspace rs, List<Command> commands, List<RuntimeException> errors)
        {
            var stages = new List<Stage>();
            bool script = false;
            foreach (Command c in commands)
            {
                if (c.IsScript) { script = true; stages.AddRange(Parse(c.Text)); continue; }
                var s = new Stage { Name = c.Text };
                s.Named.AddRange(c.Parameters.Items);
                stages.Add(s);
            }
            var result = new Collection<PSObject>();
            // In a script a failing statement only writes to the error stream; a plain command throws.
            try { foreach (object o in Run(rs, stages, null)) result.Add(new PSObject(o)); }
            catch (RuntimeException e) when (script) { errors.Add(e); result.Clear(); }
            return result;
        }

        private static List<object> Run(Runspace rs, List<Stage> stages, object current)
        {
            var data = new List<object>();
            foreach (Stage s in stages) data = Exec(rs, s, data, current);
            return data;
        }

        private static List<object> Exec(Runspace rs, Stage s, List<object> input, object current)
        {
            var output = new List<object>();
            string name = s.Name.ToLowerInvariant();
            if (name == "select") name = "select-object";
            else if (name == "where" || name == "?") name = "where-object";
            else if (name == "foreach" || name == "%") name = "foreach-object";
            switch (name)
            {
                // Accepted and ignored here, whereas PowerShell changes the execution policy.
                case "set-executionpolicy":
                    break;
                case "connect-msolservice":
                    rs.MsolLogin = SignIn(Tenant(), Arg(s, "Credential", current), "Authentication Error: Bad username or password.");
                    break;
                case "connect-sposervice":
                {
                    XElement t = Tenant();
                    string url = Arg(s, "Url", current) as string;
                    if (url == null) throw new CmdletInvocationException("Cannot process command because of one or more missing mandatory parameters: Url.");
                    if (Norm(url) != Norm("https://" + (string)t.Attribute("Name") + "-admin.sharepoint.com"))
                        throw new CmdletInvocationException("Current site is not a tenant administration site.");
                    rs.SpoLogin = SignIn(t, Arg(s, "Credential", current), "The sign-in name or password does not match one in the Microsoft account system.");
                    break;
                }
                case "get-msoldomain":
                {
                    XElement t = Msol(rs);
                    // Every domain is reported as Verified, with the initial domain first, whereas
                    // MSOnline reports each domain's actual status.
                    output.Add(Bag("Name", (string)t.Attribute("InitialDomain"), "IsInitial", true, "Status", "Verified"));
                    foreach (XElement d in t.Elements("Domain")) output.Add(Bag("Name", (string)d.Attribute("Name"), "IsInitial", false, "Status", "Verified"));
                    break;
                }
                case "get-msolrole":
                {
                    Msol(rs);
                    string role = Convert.ToString(Arg(s, "RoleName", current));
                    // Only the Company Administrator role is known here and any other name fails,
                    // whereas MSOnline also returns the tenant's other built-in roles.
                    if (!string.Equals(role, "Company Administrator", StringComparison.OrdinalIgnoreCase))
                        throw new CmdletInvocationException("Role " + role + " was not found.");
                    output.Add(Bag("ObjectId", new Guid(AdminRoleId), "Name", "Company Administrator"));
                    break;
                }
                case "get-msolrolemember":
                {
                    XElement t = Msol(rs);
                    if (!string.Equals(Convert.ToString(Arg(s, "RoleObjectId", current)), AdminRoleId, StringComparison.OrdinalIgnoreCase)) break;
                    foreach (XElement a in t.Elements("Account").Where(a => string.Equals((string)a.Attribute("CompanyAdministrator"), "true", StringComparison.OrdinalIgnoreCase)))
                        output.Add(Bag("EmailAddress", (string)a.Attribute("Login"), "RoleMemberType", "User"));
                    break;
                }
                case "get-spouser":
                {
                    if (rs.SpoLogin == null) throw new CmdletInvocationException("No connection available. Use Connect-SPOService before running this CmdLet.");
                    string url = Convert.ToString(Arg(s, "Site", current));
                    XElement site = Tenant().Elements("Site").FirstOrDefault(e => Norm((string)e.Attribute("Url")) == Norm(url));
                    if (site == null) throw new CmdletInvocationException("Cannot get site " + url + ".");
                    XElement web = site.Element("Web");
                    foreach (XElement u in web == null ? Enumerable.Empty<XElement>() : web.Elements("User"))
                    {
                        string login = (string)u.Attribute("LoginName") ?? string.Empty;
                        if (login.StartsWith(MembershipClaim, StringComparison.OrdinalIgnoreCase)) login = login.Substring(MembershipClaim.Length);
                        output.Add(Bag("LoginName", login));
                    }
                    break;
                }
                case "where-object":
                {
                    Block b = (s.Positional.FirstOrDefault() ?? Arg(s, "FilterScript", current)) as Block;
                    // The filter has to be exactly three tokens: operand, -operator, operand.
                    // Every operator except -ne is treated as a case-insensitive string equality,
                    // so -like or -gt behave like -eq, unlike PowerShell.
                    output.AddRange(input.Where(o => Test(b, o)));
                    break;
                }
                case "foreach-object":
                {
                    Block b = (s.Positional.FirstOrDefault() ?? Arg(s, "Process", current)) as Block;
                    foreach (object o in input) output.AddRange(Run(rs, Parse(b.Text), o));
                    break;
                }
                case "select-object":
                {
                    string prop = Convert.ToString(Arg(s, "ExpandProperty", current));
                    // An object whose expanded property is missing or null is dropped without a
                    // message, whereas PowerShell writes an error for a missing property.
                    foreach (object o in input) { object v = Prop(o, prop); if (v != null) output.Add(v); }
                    break;
                }
                default:
                    throw new CommandNotFoundException("The term '" + s.Name + "' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again.");
            }
            return output;
        }

        private static XElement Tenant()
        {
            string path = Environment.GetEnvironmentVariable("SPO_STANDIN_TENANT");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new RuntimeException("SPO_STANDIN_TENANT does not name a tenant file.");
            return XDocument.Load(path).Root;
        }

        private static XElement Msol(Runspace rs)
        {
            if (rs.MsolLogin == null) throw new CmdletInvocationException("You must call the Connect-MsolService cmdlet before calling any other cmdlets.");
            return Tenant();
        }

        private static string SignIn(XElement t, object credential, string failure)
        {
            var c = credential as PSCredential;
            XElement a = c == null ? null : t.Elements("Account").FirstOrDefault(e =>
                string.Equals((string)e.Attribute("Login"), c.UserName, StringComparison.OrdinalIgnoreCase) && (string)e.Attribute("Password") == c.PlainPassword);
            if (a == null) throw new CmdletInvocationException(failure);
            return (string)a.Attribute("Login");
        }

        private static string Norm(string url)
        {
            url = (url ?? string.Empty).Trim().ToLowerInvariant();
            int i = url.IndexOf("://", StringComparison.Ordinal);
            return (i >= 0 ? url.Substring(i + 3) : url).TrimEnd('/');
        }

        private static Dictionary<string, object> Bag(params object[] kv)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        private static object Prop(object o, string name)
        {
            if (name == null) return o;
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(name, out v) ? v : null;
        }

        // Named parameter by full name or an unambiguous prefix (-exp for -ExpandProperty).
        private static object Arg(Stage s, string full, object current)
        {
            // The first given name that is a prefix of the full name wins. An ambiguous prefix is
            // therefore accepted without the error PowerShell raises, and unknown parameter names
            // are ignored rather than rejected.
            foreach (var p in s.Named)
                if (p.Key.Length > 0 && full.StartsWith(p.Key, StringComparison.OrdinalIgnoreCase)) return Resolve(p.Value, current);
            return null;
        }

        private static object Resolve(object v, object current) { var r = v as VarRef; return r == null ? v : Prop(current, r.Prop); }

        private static bool Test(Block b, object o)
        {
            List<Tok> t = Tokenize(b == null ? string.Empty : b.Text);
            if (t.Count != 3 || t[1].Kind != '-') throw new RuntimeException("The stand-in cannot evaluate the condition {" + (b == null ? "" : b.Text) + "}.");
            bool eq = string.Equals(Convert.ToString(Resolve(Value(t[0]), o)), Convert.ToString(Resolve(Value(t[2]), o)), StringComparison.OrdinalIgnoreCase);
            return t[1].Text.Equals("ne", StringComparison.OrdinalIgnoreCase) ? !eq : eq;
        }

        private static object Value(Tok t)
        {
            if (t.Kind == '$') return new VarRef { Prop = t.Text };
            if (t.Kind == '{') return new Block { Text = t.Text };
            return t.Text;
        }

        private static List<Stage> Parse(string script)
        {
            var stages = new List<Stage>();
            List<Tok> toks = Tokenize(script);
            Stage s = null;
            for (int i = 0; i < toks.Count; i++)
            {
                Tok t = toks[i];
                if (t.Kind == '|') { s = null; continue; }
                if (s == null) { s = new Stage { Name = t.Text }; stages.Add(s); continue; }
                if (t.Kind != '-') { s.Positional.Add(Value(t)); continue; }
                bool hasValue = i + 1 < toks.Count && toks[i + 1].Kind != '-' && toks[i + 1].Kind != '|';
                s.Named.Add(new KeyValuePair<string, object>(t.Text, hasValue ? Value(toks[++i]) : (object)true));
            }
            return stages;
        }

        private static List<Tok> Tokenize(string t)
        {
            var r = new List<Tok>();
            int i = 0;
            while (i < t.Length)
            {
                char c = t[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '|') { r.Add(new Tok('|', "|")); i++; continue; }
                if (c == '{')
                {
                    int depth = 0, j = i;
                    do { if (t[j] == '{') depth++; else if (t[j] == '}') depth--; j++; } while (depth > 0 && j < t.Length);
                    r.Add(new Tok('{', t.Substring(i + 1, Math.Max(0, j - i - 2))));
                    i = j;
                    continue;
                }
                if (c == '"' || c == '\'')
                {
                    int j = t.IndexOf(c, i + 1);
                    if (j < 0) j = t.Length;
                    r.Add(new Tok('s', t.Substring(i + 1, j - i - 1)));
                    i = j + 1;
                    continue;
                }
                int k = i;
                while (k < t.Length && !char.IsWhiteSpace(t[k]) && "|{}\"'".IndexOf(t[k]) < 0) k++;
                if (k == i) k++;
                string w = t.Substring(i, k - i);
                i = k;
                // $_.Name gives a property reference, and a bare $_ gives a null property, which
                // Prop resolves to the object itself. Any other variable stays literal text,
                // unlike PowerShell, which expands it.
                if (w.StartsWith("$_", StringComparison.Ordinal)) r.Add(new Tok('$', w.Length > 3 ? w.Substring(3) : null));
                else if (w.Length > 1 && w[0] == '-' && char.IsLetter(w[1])) r.Add(new Tok('-', w.Substring(1)));
                else r.Add(new Tok('s', w));
            }
            return r;
        }
    }
}
