using IM3Tools_Common;
using System;

namespace ExtractIFR
{
	internal class AppSetup : IM3Tools_Common.AppSetup
	{
		private AppSetup()
		{
		}

		public AppSetup(AppMain _appMain)
			: base((AppMain)_appMain)
		{
		}

		public override void parseCommandTail(string[] _args)
		{
			if (_args.Length < 2)
			{
				abortApp(null, 3);
			}
			AppMain.InFileSpec = _args[0];
			switch (_args[1].ToUpper())
			{
			default:
				abortApp("Invalid parameter: " + _args[1], 3);
				break;
			case "XML":
				AppMain.FragFileFormat = AppMain.XPathDataFormat.XML;
				break;
			case "DAT":
				AppMain.FragFileFormat = AppMain.XPathDataFormat.DAT;
				break;
			}
			int i = 2;
			string text = null;
			for (; i < _args.Length; i++)
			{
				string text2 = _args[i];
				if (text != null)
				{
					switch (text)
					{
					case "o":
						AppMain.OutDir = text2;
						break;
					case "t":
						if (!int.TryParse(text2, out AppMain.MaxXmlBinaryDataLength) || AppMain.MaxXmlBinaryDataLength < 0 || AppMain.MaxXmlBinaryDataLength > 2146435071)
						{
							abortApp(string.Format("Invalid value {0} for /t", text2), 3);
						}
						break;
					case "x":
						AppMain.XPathExpression = text2;
						break;
					default:
						abortApp("Invalid parameter: " + text2, 3);
						break;
					}
					text = null;
				}
				else if (text2[0] == '/' || text2[0] == '-')
				{
					if (text2.Length < 2)
					{
						abortApp("Invalid parameter: " + text2, 3);
					}
					else if (text2[1].Equals('?'))
					{
						abortApp(null, 0);
					}
					else
					{
						text = text2.Substring(1);
					}
				}
				else
				{
					abortApp("Invalid parameter: " + text2, 3);
				}
			}
			if (text != null)
			{
				abortApp(string.Format("Missing value for parameter: -{0}", text), 3);
			}
			if (string.IsNullOrWhiteSpace(AppMain.XPathExpression))
			{
				throw new ApplicationException("missing XPath expression (missing /x parameter)");
			}
			if (AppMain.MaxXmlBinaryDataLength < 2146435071 && AppMain.FragFileFormat != AppMain.XPathDataFormat.XML)
			{
				abortApp("Parameter /t is supported only for XML output.", 3);
			}
		}
	}
}
