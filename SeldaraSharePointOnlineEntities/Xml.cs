using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace SeldaraSharePointOnlineEntities
{
    // Entities serialise into the element their caller opened: WriteXml writes attributes, then
    // child elements. ReadXml reads that element and stops on its own end tag (or on the element
    // itself when it is empty), because the callers' loops call reader.Read() right after.
    internal interface IXmlEntity
    {
        void ReadXml(XmlReader r);
        void WriteXml(XmlWriter w);
    }

    internal static class X
    {
        // A fresh reader is moved to the root; anything but a start tag is left alone.
        internal static bool Begin(XmlReader r)
        {
            if (r.ReadState == ReadState.Initial) r.MoveToContent();
            return r.NodeType == XmlNodeType.Element;
        }

        // Calls child(name) for each child element and stops on the current element's end tag.
        internal static void Body(XmlReader r, Action<string> child)
        {
            if (r.IsEmptyElement) return;
            int depth = r.Depth;
            while (r.Read() && !(r.NodeType == XmlNodeType.EndElement && r.Depth == depth))
                if (child != null && r.NodeType == XmlNodeType.Element && r.Depth == depth + 1) child(r.LocalName);
        }

        // Null is written as no attribute; text the XML writer would reject goes as UTF-16 base64.
        internal static string S(XmlReader r, string n)
        {
            string v = r.GetAttribute(n);
            if (v != null) return v;
            v = r.GetAttribute(n + ".b64");
            if (v == null) return null;
            byte[] b = Convert.FromBase64String(v);
            char[] c = new char[b.Length / 2];
            Buffer.BlockCopy(b, 0, c, 0, c.Length * 2);
            return new string(c);
        }

        internal static int I(XmlReader r, string n) { string v = r.GetAttribute(n); return v == null ? 0 : XmlConvert.ToInt32(v); }
        internal static uint U(XmlReader r, string n) { string v = r.GetAttribute(n); return v == null ? 0u : XmlConvert.ToUInt32(v); }
        internal static long L(XmlReader r, string n) { string v = r.GetAttribute(n); return v == null ? 0L : XmlConvert.ToInt64(v); }
        internal static double D(XmlReader r, string n) { string v = r.GetAttribute(n); return v == null ? 0d : XmlConvert.ToDouble(v); }
        internal static bool B(XmlReader r, string n) { string v = r.GetAttribute(n); return v != null && XmlConvert.ToBoolean(v); }

        internal static void S(XmlWriter w, string n, string v)
        {
            if (v == null) return;
            for (int i = 0; i < v.Length; i++)
            {
                if (XmlConvert.IsXmlChar(v[i])) continue;
                if (i + 1 < v.Length && XmlConvert.IsXmlSurrogatePair(v[i + 1], v[i])) { i++; continue; }
                byte[] b = new byte[v.Length * 2];
                Buffer.BlockCopy(v.ToCharArray(), 0, b, 0, b.Length);
                w.WriteAttributeString(n + ".b64", Convert.ToBase64String(b));
                return;
            }
            w.WriteAttributeString(n, v);
        }

        internal static void V(XmlWriter w, string n, int v) { w.WriteAttributeString(n, XmlConvert.ToString(v)); }
        internal static void V(XmlWriter w, string n, uint v) { w.WriteAttributeString(n, XmlConvert.ToString(v)); }
        internal static void V(XmlWriter w, string n, long v) { w.WriteAttributeString(n, XmlConvert.ToString(v)); }
        internal static void V(XmlWriter w, string n, double v) { w.WriteAttributeString(n, XmlConvert.ToString(v)); }
        internal static void V(XmlWriter w, string n, bool v) { w.WriteAttributeString(n, XmlConvert.ToString(v)); }

        // One nested entity as element n; null writes nothing.
        internal static void Obj(XmlWriter w, string n, object e)
        {
            if (e == null) return;
            w.WriteStartElement(n);
            ((IXmlEntity)e).WriteXml(w);
            w.WriteEndElement();
        }

        internal static T Obj<T>(XmlReader r, T e)
        {
            ((IXmlEntity)e).ReadXml(r);
            return e;
        }

        // An array as element n holding one element item per entry; null writes nothing, so it
        // reads back null, and an empty array reads back empty.
        internal static void Arr(XmlWriter w, string n, string item, IEnumerable a)
        {
            if (a == null) return;
            w.WriteStartElement(n);
            foreach (object e in a) Obj(w, item, e);
            w.WriteEndElement();
        }

        internal static T[] Arr<T>(XmlReader r, string item, Func<T> make)
        {
            List<T> l = new List<T>();
            Body(r, n => { if (n == item) l.Add(Obj(r, make())); });
            return l.ToArray();
        }

        internal static void Dict(XmlWriter w, string n, Dictionary<string, string> d)
        {
            if (d == null) return;
            w.WriteStartElement(n);
            foreach (KeyValuePair<string, string> p in d)
            {
                w.WriteStartElement("Entry");
                S(w, "Key", p.Key);
                S(w, "Value", p.Value);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        internal static Dictionary<string, string> Dict(XmlReader r)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            Body(r, n => { if (n == "Entry") d[S(r, "Key")] = S(r, "Value"); });
            return d;
        }
    }
}
