using IM3Tools_Common;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ExtractIFR
{
	public class AppMain : IM3Tools_Common.AppMain
	{
		private static Regex m_rgXpathElementName = new Regex(@"\/{1,2}([-_\w]+)", RegexOptions.Compiled);

		private string buildOutputFilenameTail(string ext)
		{
			if (string.IsNullOrWhiteSpace(AppMain.XPathExpression))
			{
				return ext;
			}
			string text = AppMain.XPathExpression;
			if (text.EndsWith("/text()"))
			{
				text = text.Substring(0, text.Length - 7);
			}
			MatchCollection matchCollection = m_rgXpathElementName.Matches(text);
			string text2 = string.Empty;
			foreach (Match item in matchCollection)
			{
				string text3 = "." + item.Groups[1]?.ToString();
				if (!text2.Contains(text3))
				{
					text2 += text3;
				}
			}
			return text2 + ext;
		}

		private void buildFileSpecs()
		{
			switch (Path.GetExtension(AppMain.InFileSpec).ToLower())
			{
			case ".ifr":
			case ".ifp":
				AppMain.InputFileFormat = FileFormat.IFR;
				break;
			default:
				throw new ApplicationException("unrecognized input file format: " + Path.GetExtension(AppMain.InFileSpec).ToLower());
			}
			if (string.IsNullOrWhiteSpace(AppMain.OutDir))
			{
				AppMain.OutDir = Path.GetDirectoryName(AppMain.InFileSpec);
				if (string.IsNullOrWhiteSpace(AppMain.OutDir))
				{
					AppMain.OutDir = Directory.GetCurrentDirectory();
				}
			}
			if (!Directory.Exists(AppMain.OutDir))
			{
				throw new ApplicationException("Output directory does not exist: " + AppMain.OutDir);
			}
			string ext = ((!AppMain.FragFileFormat.Equals(AppMain.XPathDataFormat.XML)) ? ".dat" : ".xml");
			string path = buildOutputFilenameTail(ext);
			AppMain.OutFileSpec = Path.Combine(AppMain.OutDir, Path.GetFileNameWithoutExtension(AppMain.InFileSpec) + path);
			AppMain.OutFileSpec = stripDoubledDirectorySeparator(AppMain.OutFileSpec);
			if (AppMain.OutFileSpec.Equals(AppMain.InFileSpec, StringComparison.InvariantCultureIgnoreCase))
			{
				throw new ApplicationException("Output may not overwrite input file: " + AppMain.InFileSpec);
			}
		}

		private bool injectFragment(XmlDocument _xd)
		{
			if (string.IsNullOrWhiteSpace(AppMain.InjectFileSpec))
			{
				return false;
			}
			if (AppMain.FragFileFormat.Equals(AppMain.XPathDataFormat.DAT))
			{
				IM3Document.InjectDat(_xd);
			}
			else
			{
				IM3Document.InjectXml(_xd);
			}
			return true;
		}

		private void extractFromXml(XmlDocument _xd)
		{
			IfrDocument ifrDocument = new IfrDocument(_xd);
			switch (AppMain.FragFileFormat)
			{
			case AppMain.XPathDataFormat.DAT:
				ifrDocument.ExtractDat();
				break;
			case AppMain.XPathDataFormat.XML:
				ifrDocument.ExtractXml();
				break;
			default:
				throw new ApplicationException("unknown output file format");
			}
		}

		public override void Main()
		{
			buildFileSpecs();
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(AppMain.InFileSpec);
			extractFromXml(xmlDocument);
		}
	}
}
