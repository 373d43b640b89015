/*
 * Builds the two version-1 packages for one printer. Each method copies embedded resources into a
 * scratch folder under <StartupPath>\<printer_id> and fills placeholder text in the copied
 * templates with the command-line values. It then zips the folder into the ikvm subfolder and
 * deletes the scratch folder. Main calls CreatRPar and then CreatIPar, and the archives they leave
 * are the inputs Main passes to the signer.
 */
using Ionic.Zip;
using SamsungInstaller.Properties;
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace SamsungInstaller
{
	/// <summary>
	/// The two builders share no state. Each call builds its paths again from StartupPath and
	/// printer_id.
	/// </summary>
	class CreatePar
	{
		/// <summary>
		/// Builds Rixverex.par in &lt;StartupPath&gt;\&lt;printer_id&gt;\ikvm from the rpar
		/// resources. Main creates the ikvm folder before this is called.
		/// </summary>
		public void CreatRPar(string printer_id,string servername)
		{
			string rpar = Application.StartupPath + "\\" + printer_id + "\\rpar";
			if (!Directory.Exists(rpar))
			{
				Directory.CreateDirectory(rpar);
			}
			File.WriteAllText(rpar + "\\app.xml", Resources.rpar_app);
			// The template is written, read back and written again so that the <someserver>
			// placeholder can be replaced. Every occurrence is replaced, and the text is left
			// unchanged if the placeholder is absent.
			string appxml = File.ReadAllText(rpar + "\\app.xml");
			appxml = appxml.Replace("<someserver>", servername);
		    File.WriteAllText(rpar + "\\app.xml", appxml);
		    File.WriteAllText(rpar + "\\license.xml", Resources.rpar_license);
		    File.WriteAllText(rpar + "\\PackageInfo.xml", Resources.rpar_PackageInfo);
		    File.WriteAllBytes(rpar + "\\post.data", Resources.post);
		    File.WriteAllText(rpar + "\\ixverex_eula.txt", Resources.ixverex_eula);
		    
			// The scratch folder is zipped as a whole, so any extra file already in rpar is packed
			// into the archive too.
			using (ZipFile zip = new ZipFile())
		    {
		     	zip.TempFileFolder = Application.StartupPath  + "\\" + printer_id;
		     	zip.AddDirectory(rpar);
		     	zip.Save(Application.StartupPath  + "\\" + printer_id +"\\ikvm\\Rixverex.par");
		    }
			Directory.Delete(Application.StartupPath + "\\" + printer_id + "\\rpar" , true);
		}
		
		/// <summary>
		/// Builds Iixverex.par. The https and single_sign_on flags count as on only when they equal
		/// the exact text "1", so "true" or "yes" leaves them off. An empty secret keeps the
		/// template's own secret element.
		/// </summary>
		public void CreatIPar(string printer_id,string servername,string serverip,string secret,string single_sign_on,string https)
		{
			string ipar = Application.StartupPath + "\\" + printer_id + "\\ipar";
			if (!Directory.Exists(ipar))
			{
				Directory.CreateDirectory(ipar);
			}
			
			File.WriteAllText(ipar + "\\app.xml", Resources.ipar_app);
			// Read the file and replace the consoleurl
			string appxml = File.ReadAllText(ipar + "\\app.xml");
			// Placeholders here use square brackets, unlike the angle-bracket <someserver> in the
			// rpar template. Each Replace swaps every occurrence, e.g. [id] with printer_id "P7"
			// becomes P7 everywhere.
			appxml = appxml.Replace("[someserverip]", serverip);
			appxml = appxml.Replace("[someserver]", servername);
			appxml = appxml.Replace("[id]", printer_id);
			if(https == "1")
			{
				appxml = appxml.Replace("<AuthenticationUrl>http", "<AuthenticationUrl>https");
				appxml = appxml.Replace("<CompatibleProvider>http", "<CompatibleProvider>https");
				appxml = appxml.Replace("<Url>http", "<Url>https");
				appxml = appxml.Replace("<LoginPageUrl>http", "<LoginPageUrl>https");
				appxml = appxml.Replace("<EventUrl>http", "<EventUrl>https");
			}
			
			if(secret != "")
			{
			    // Only the exact template element is matched, so the secret goes in only if the
			    // template still holds that literal text.
			    appxml = appxml.Replace("<Secret>thisIsMySecret</Secret>", "<Secret>" + secret + "</Secret>");
			}
			
			if (single_sign_on == "1")
			{
				// The provider block is inserted after every </Secret> that is directly followed
				// by a line feed, so a template with CR LF line endings gets no block. It is added
				// after the https step, so the block is not rewritten by it and lists its own http
				// and https URLs.
				appxml = appxml.Replace("</Secret>\n", "</Secret>\n        <AuthenticationProvider>\n          <AutoConfigure>always</AutoConfigure>\n          <ProviderName>com.ixverex.auth.provider</ProviderName>\n          <AuthenticationUrl>http://"+ serverip +"/console_release/samsung/auth.php?printer_id="+ printer_id +"</AuthenticationUrl>\n          <AuthenticationUrl>https://"+serverip+"/console_release/samsung/auth.php?printer_id="+ printer_id +"</AuthenticationUrl>\n          <UriApiVersion>2</UriApiVersion>\n          <CardReaderLogin>true</CardReaderLogin>\n          <AutoEnableCardReader>true</AutoEnableCardReader>          <Description>\n            <DisplayText>Authentication Provider for IxveRex</DisplayText>\n          </Description>\n        </AuthenticationProvider>\n        <AuthorizationProvider>\n          <AutoConfigure>always</AutoConfigure>\n          <CompatibleProvider>http://"+ serverip +"/console_release/samsung/index.php?printer_id="+ printer_id +"</CompatibleProvider>\n          <CompatibleProvider>https://"+serverip+"/console_release/samsung/index.php?printer_id="+ printer_id +"</CompatibleProvider>\n          <Description>\n            <DisplayText>Authorization Provider for IxveRex</DisplayText>\n          </Description >\n        <Authorities>\n          copy,fax,scanToUsb,scanToEmail,scanToServer,scanToPc,accessStoredDocument,print,addressBookRead,addressBookManage,adminSettingRead,adminSettingManage,\n          colorModeMono,colorModeColor,duplexModeDuplex,duplexModeSimplex,sendDestinationReg,sendDestinationUnreg,storeMobileStorage,retrieveMobileStorage,\n          ecoModeForcedAdmin,jobQueueManage,copyColor,scanToSharedFolder,adminMachineSettingManage,adminNetworkSettingManage,adminSecuritySettingManage,\n          adminMaintenanceSettingManage,addressBookManagePersonal,allUnsecureJobInformationView,allSecureJobInformationView,networkSettingsView,\n          ScanToInternetFax,docBoxAllManage,idCopy,scanToWorkflow,jobQueueViewAll,listStoredConfidential,manageStoredConfidential,listStoredDocuments\n        </Authorities>\n      </AuthorizationProvider>\n");
			}
			
		    File.WriteAllText(ipar + "\\app.xml", appxml);
		    File.WriteAllText(ipar + "\\license.xml", Resources.ipar_license);
		    File.WriteAllText(ipar + "\\PackageInfo.xml", Resources.ipar_PackageInfo);
		    // config.json is stored as raw bytes, then read back as text so that <someserverip>
		    // can be replaced with serverip.
		    File.WriteAllBytes(ipar + "\\config.json", Resources.config);
			string jsonconfig = File.ReadAllText(ipar + "\\config.json");
			jsonconfig = jsonconfig.Replace("<someserverip>", serverip);
		    File.WriteAllText(ipar + "\\config.json", jsonconfig);
		    
		    File.WriteAllText(ipar + "\\ixverex_eula.txt", Resources.ixverex_eula);
		    
		    // Each icon is written out as PNG, whatever format the resource holds. The file is
		    // opened by managed code, so MONO_IOMAP maps the backslash path under Mono.
		    Bitmap icon = new Bitmap(Resources.IconDisabled);
			using (FileStream png = File.Create(ipar + "\\IconDisabled.png")) icon.Save(png, ImageFormat.Png);
			icon = new Bitmap(Resources.IconNormal);
			using (FileStream png = File.Create(ipar + "\\IconNormal.png")) icon.Save(png, ImageFormat.Png);
			icon = new Bitmap(Resources.IconPressed);
			using (FileStream png = File.Create(ipar + "\\IconPressed.png")) icon.Save(png, ImageFormat.Png);
            
			using (ZipFile zip = new ZipFile())
		    {
		     	zip.TempFileFolder = Application.StartupPath  + "\\" + printer_id;
		     	zip.AddDirectory(ipar);
		     	zip.Save(Application.StartupPath  + "\\" + printer_id +"\\ikvm\\Iixverex.par");
		    }
			// Because the scratch tree is deleted last, a failure in any earlier step leaves ipar
			// on disk. Main's next run empties the printer folder before building again.
			Directory.Delete(Application.StartupPath + "\\" + printer_id + "\\ipar" , true);
		}
	}
}
