/*
 * Gathers every language identifier that the installer's GetLanguageIdentifier returns for all
 * known culture names plus a few extra names. It then checks that the embedded
 * InstallerMessages.xml has an element for each identifier, holding four non-blank messages.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Xunit;

namespace Installer.Tests
{
	public class MessagesTests
	{
		[Fact]
		public void EveryLanguageHasEveryMessage()
		{
			var type = BuiltInstaller.Assembly.GetType("Installer.InstallPath");
			// The object is created without running a constructor, so GetLanguageIdentifier runs
			// on an instance whose fields all hold default values.
			var installPath = FormatterServices.GetUninitializedObject(type);
			var getLanguageIdentifier = type.GetMethod("GetLanguageIdentifier", BindingFlags.NonPublic | BindingFlags.Instance);
			var languages = new HashSet<string>();
			foreach (var culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
				languages.Add((string)getLanguageIdentifier.Invoke(installPath, new object[] { culture.Name.ToLower() }));
			foreach (var name in new[] { "pt-br", "zh-hk", "zh-tw", "no", "nn" })
				languages.Add((string)getLanguageIdentifier.Invoke(installPath, new object[] { name }));
			// A new mapping in GetLanguageIdentifier changes this count, and that language then
			// needs its messages in the XML.
			Assert.Equal(37, languages.Count);

			var doc = new XmlDocument();
			doc.Load(BuiltInstaller.Assembly.GetManifestResourceStream("Installer.InstallerMessages.xml"));
			foreach (var language in languages)
			{
				var messages = (XmlElement)doc.GetElementsByTagName(language)[0];
				Assert.True(messages != null, language);
				foreach (var tag in new[] { "strPartitionCountError", "strSpaceErrorXP", "strSpaceError", "strNoUSBDrive" })
					Assert.False(string.IsNullOrWhiteSpace(messages.GetElementsByTagName(tag)[0]?.InnerText), language + " " + tag);
			}
		}
	}
}
