/*
 * Extracts the nodes an XPath selects from a loaded IFR document, either into an XML fragment file
 * or into a flat binary DAT file. Elements named in the base64 table hold packed arrays: XML
 * output rewrites them as comma-separated numbers, while DAT output writes their decoded bytes
 * unchanged. Other DAT values get a type per node path from sniffNodeDatatypes, and the emit
 * methods write them as 32-bit ints, doubles or NUL-terminated ASCII. If every selected node is a
 * text node, XML extraction prints the text instead of writing a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using IM3Tools_Common;

namespace ExtractIFR
{
    class IfrDocument
    {
        XmlDocument m_xd;

        /// <summary>
        /// Maps element names holding base64 data to the element type of the decoded array. Keys
        /// are compared with XmlNode.Name, so matching is case-sensitive and includes any prefix.
        /// </summary>
        Dictionary<string, System.Type> m_b64TagType = new Dictionary<string, System.Type>();

        /// <summary>
        /// Accepts digits with spaces, dots, commas and signs, so a list such as "1, 2 -3" counts
        /// as numeric. An empty string fails because at least one character is required.
        /// </summary>
        Regex m_rgXmlNumeric = new Regex(@"^[0-9\ \.\,\+\-]+$", RegexOptions.Compiled);

        /// <summary>
        /// Splits on a comma with optional surrounding spaces, or on a run of spaces.
        /// </summary>
        Regex m_seps = new Regex(@" *, *| +", RegexOptions.Compiled);

        IfrDocument()
        {
        }

        public IfrDocument( XmlDocument _xd )
        {
            m_xd = _xd;
            m_b64TagType.Add("Exposure-i", typeof( float ) );
            m_b64TagType.Add("ScaleFactors-i", typeof(double));
            m_b64TagType.Add("Signal-i",typeof( float ) );
        }

        /// <summary>
        /// Reads consecutive 4-byte groups with BitConverter, so the byte order is the machine's
        /// own. For example, 12 bytes yield 3 floats and 10 bytes throw.
        /// </summary>
        float[] getArraySingle(byte[] _b)
        {
            if( (_b.Length % 4) != 0)
            {
                throw new ApplicationException(
                    string.Format("cannot convert byte array of length {0} to 32-bit float array",_b.Length ) );
            }
            int n = _b.Length / 4;
            float[] rg = new float[n];
            for(int i=0; i<n; i++)
            {
                rg[i] = BitConverter.ToSingle(_b, i * 4);
            }
            return rg;
        }

        double[] getArrayDouble(byte[] _b)
        {
            if ((_b.Length % 8) != 0)
            {
                throw new ApplicationException(
                    string.Format("cannot convert byte array of length {0} to 64-bit double array", _b.Length));
            }
            int n = _b.Length / 8;
            double[] rg = new double[n];
            for (int i = 0; i < n; i++)
            {
                rg[i] = BitConverter.ToDouble(_b, i * 8);
            }
            return rg;
        }

        int[] getArrayInt32(byte[]_b)
        {
            if ((_b.Length % 4) != 0)
            {
                throw new ApplicationException(
                    string.Format("cannot convert byte array of length {0} to 32-bit integer array", _b.Length));
            }
            int n = _b.Length / 4;
            int[] rg = new int[n];
            for( int i = 0; i < n; i++ )
            {
                rg[i] = BitConverter.ToInt32(_b, i * 4);
            }
            return rg;
        }

        /// <summary>
        /// Joins the values with commas and no spaces, so {1,-2,3} becomes "1,-2,3"; an empty array
        /// gives an empty string.
        /// </summary>
        string arrayToString(int[] _a)
        {
            StringBuilder sb = new StringBuilder();
            foreach (int n in _a)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.AppendFormat("{0}", n);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is always a dot and never clashes
        /// with the comma delimiter.
        /// </summary>
        string arrayToString(float[] _a)
        {
            StringBuilder sb = new StringBuilder();
            foreach (float v in _a)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", v);
            }
            return sb.ToString();
        }

        string arrayToString(double[] _a)
        {
            StringBuilder sb = new StringBuilder();
            foreach (double v in _a)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", v);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decodes the element's text as base64 and formats it by the type registered for its name.
        /// Only ApplicationExceptions, such as a byte count that does not fit the type, get the
        /// node name added to Data before being rethrown. A FormatException from malformed base64
        /// passes through unchanged.
        /// </summary>
        string decodeBase64Element( XmlNode _xn )
        {
            if( ! (_xn is XmlElement) )
            {
                throw new ApplicationException( string.Format( "Element {0} is not an XML Element", _xn.Name ));
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(_xn.InnerText);
                switch( m_b64TagType[ _xn.Name].Name )
                {
                    case "Int32":
                        return this.arrayToString(this.getArrayInt32(bytes));

                    case "Single":
                        return arrayToString(this.getArraySingle(bytes));

                    case "Double":
                        return arrayToString(getArrayDouble(bytes));

                    default:
                        throw new ApplicationException("unexpected type name: " + m_b64TagType[_xn.Name].Name);
                }
            }
            catch (ApplicationException ex)
            {
                ex.Data.Add("XML node name", _xn.Name);
                throw;
            }
        }

        /// <summary>
        /// Visits children before the element's own text is replaced, and skips non-element nodes
        /// such as text and comments.
        /// </summary>
        void xlatB64( XmlNode _xn )
        {
            if( ! ( _xn is XmlElement ) )
            {
                return;
            }
            if( _xn.HasChildNodes )
            {
                foreach( XmlNode xn in _xn.ChildNodes )
                {
                    this.xlatB64(xn);
                }
            }
            if (this.m_b64TagType.ContainsKey(_xn.Name))
            {
                _xn.InnerText = this.decodeBase64Element(_xn);
            }
        }

        /// <summary>
        /// Writes one double per token, so "1, ,2" splits into "1", "" and "2" and writes 1, 0 and
        /// 2; an empty token still takes 8 bytes. Parsing uses the invariant culture, and a
        /// non-numeric token throws FormatException.
        /// </summary>
        void emitDouble(BinaryWriter _bw, string _s)
        {
            foreach (string s in this.m_seps.Split(_s.Trim()))
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    _bw.Write(0.0d);
                }
                else
                {
                    _bw.Write(double.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Works like emitDouble but writes 4-byte ints, so a token with a decimal point throws;
        /// sniffNodeDatatypes picks Int32 only for values without a dot.
        /// </summary>
        void emitInt32( BinaryWriter _bw, string _s )
        {
            foreach( string s in m_seps.Split( _s.Trim() ))
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    _bw.Write(0);
                }
                else
                {
                    _bw.Write(int.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Writes the ASCII bytes followed by one zero byte as a terminator; characters outside
        /// ASCII become '?'.
        /// </summary>
        void emitString(BinaryWriter _bw, string _s)
        {
            _bw.Write(System.Text.Encoding.ASCII.GetBytes(_s));
            _bw.Write((byte)0);
        }

        string getNodePath( XmlNode _xn )
        {
            if( _xn.NodeType.Equals( XmlNodeType.Attribute ) )
            {
                return string.Format("{0}/@{1}", getNodePath(((XmlAttribute)_xn).OwnerElement), _xn.Name);
            }
            if( _xn.ParentNode == null )
            {
                return "";
            }
            return string.Format("{0}/{1}", getNodePath(_xn.ParentNode), _xn.Name);
        }

        /// <summary>
        /// Gives each distinct path a type by scanning every node with that path: Int32 if all its
        /// values are numeric without a dot, double if all are numeric, otherwise String. For
        /// example, "3" and "4 5" give Int32, "3" and "1.5" give double, and a single empty value
        /// makes the path String. Each path rescans the whole list, so the work grows with paths
        /// times nodes.
        /// </summary>
        SortedList<string, System.Type> sniffNodeDatatypes( XmlNodeList _xnl )
        {
            SortedList<string, System.Type> rgp = new SortedList<string, System.Type>();
            foreach (XmlNode xnd in _xnl)
            {
                string path = this.getNodePath(xnd);
                if (!rgp.ContainsKey(path))
                {
                    rgp.Add(path, null);
                }
            }
            for (int n = 0; n < rgp.Count; n++)
            {
                string path = rgp.Keys[n];
                int numWithVal = 0;
                int numInt = 0;
                int numNum = 0;
                foreach (XmlNode xnd in _xnl)
                {
                    if (path.Equals(this.getNodePath(xnd)))
                    {
                        // An attribute contributes its value; any other node contributes its
                        // InnerText, which for an element joins all descendant text.
                        string s = (xnd is XmlAttribute) ? ((XmlAttribute)xnd).Value : xnd.InnerText;
                        if (m_rgXmlNumeric.IsMatch(s))
                        {
                            ++numNum;
                            if (s.IndexOf('.') < 0)
                            {
                                ++numInt;
                            }
                        }
                        ++numWithVal;
                    }
                }
                if (numInt == numWithVal)
                {
                    rgp[path] = typeof(Int32);
                }
                else if (numNum == numWithVal)
                {
                    rgp[path] = typeof(double);
                }
                else
                {
                    rgp[path] = typeof(String);
                }
            }
            return rgp;
        }

        /// <summary>
        /// Text whose parent is in the base64 table, or an element whose own name is, is written as
        /// raw decoded bytes whatever the sniffed type. Everything else is converted from its
        /// string form by the type chosen for its path.
        /// </summary>
        void emitXmlNodeAsDat( BinaryWriter _bw, System.Type _t, XmlNode _xn )
        {
            string sNode;
            if (_xn is XmlText)
            {
                XmlText xt = (XmlText)_xn;
                if (m_b64TagType.ContainsKey(xt.ParentNode.Name))
                {
                    _bw.Write( Convert.FromBase64String(xt.InnerText));
                    return;
                }
                else
                {
                    sNode = xt.InnerText;
                }
            }
            else if( _xn is XmlAttribute )
            {
                sNode = ((XmlAttribute)_xn).Value;
            }
            else if( _xn is XmlElement )
            {
                XmlElement xe = (XmlElement)_xn;
                if( m_b64TagType.ContainsKey( xe.Name ) )
                    {
                    _bw.Write(Convert.FromBase64String(xe.InnerText));
                    return;
                }
                else
                {
                    sNode = xe.InnerText;
                }
            }
            else 
            {
                sNode = _xn.InnerText;
            }
            switch( _t.Name )
            {
                case "Int32": emitInt32(_bw, sNode); break;
                case "Double": emitDouble(_bw, sNode); break;
                default: emitString(_bw, sNode); break;
            }
        }

        public void ExtractXml()
        {
            // The XPath is evaluated relative to the document element, and the result may mix
            // elements, text and attributes.
            XmlNodeList xnl = m_xd.DocumentElement.SelectNodes(AppMain.XPathExpression);
            if ( xnl != null )
            {
                // Keeps checking while every node so far is text. An empty selection counts as not
                // all text, so it produces a fragment file holding only the root.
                bool bAllText = xnl.Count > 0;
                for (int i = 0; bAllText && (i < xnl.Count); bAllText = xnl[i] is XmlText, ++i)
                { };
                if ( bAllText )
				{
                    foreach( XmlText xt in xnl )
					{
                        IM3Common.CDPrint(xt.InnerText);
					}
				}
                else
                {
                    XmlDocument xdOut = new XmlDocument();
                    XmlElement xeRoot = xdOut.CreateElement("IFRFragment");
                    IM3Common.AddXmlHeaderComments(xdOut);
                    xdOut.AppendChild(xeRoot);
                    foreach (XmlNode xnd in xnl)
                    {
                        if( xnd is XmlAttribute )
                        {
                            throw new ApplicationException(
                                "XML output not supported for XML attribute values (use DAT output format instead): "
                                + AppMain.XPathExpression );
                        }
                        // Imports a deep copy, so the base64 rewrite that follows leaves the
                        // source document untouched.
                        XmlNode xn = xdOut.ImportNode(xnd, true);
                        this.xlatB64(xn);
                        xeRoot.AppendChild(xn);
                    }
                    xdOut.Save(AppMain.OutFileSpec);
                    IM3Common.CDPrint("{0} bytes written to {1}",
                        new FileInfo(AppMain.OutFileSpec).Length,
                        AppMain.OutFileSpec );
                }
            }
        }

        public void ExtractDat()
        {
            XmlNodeList xnl = m_xd.DocumentElement.SelectNodes(AppMain.XPathExpression);
            if (xnl == null)
            {
                IM3Common.CDPrint("no XML data for XPath: " + AppMain.XPathExpression );
                return;
            }
            // Types are fixed per path before writing, so every node that shares a path is written
            // with the same width.
            SortedList<string, Type> rgnk = sniffNodeDatatypes(xnl);
            // File.Create truncates any existing file. Nodes are written in selection order with
            // no separators or header.
            using (FileStream fs = File.Create(AppMain.OutFileSpec))
            {
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    foreach (XmlNode xn in xnl)
                    {
                        this.emitXmlNodeAsDat(bw, rgnk[this.getNodePath(xn)], xn);
                    }
                }
            }
            // The length is read after both writers are disposed, so it reflects the flushed file.
            IM3Common.CDPrint("{0} bytes written to {1}",
                new FileInfo(AppMain.OutFileSpec).Length,
                AppMain.OutFileSpec);
        }
    }
}
