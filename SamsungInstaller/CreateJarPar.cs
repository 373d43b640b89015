/*
 * Writes five embedded resources as files into a temporary jpar folder under the printer folder.
 * It then zips that folder into ixverex.par in the ikvm subfolder and deletes the jpar folder, so
 * only the archive is left.
 */
using Ionic.Zip;
using SamsungInstaller.Properties;
using System.IO;
using System.Windows.Forms;

namespace SamsungInstaller
{
	class CreateJarPar
	{
		/// <summary>
		/// Builds ixverex.par in &lt;StartupPath&gt;\&lt;printer_id&gt;\ikvm from the embedded jpar
		/// resources. Main creates that ikvm folder before calling this.
		/// </summary>
		public void CreateJPar(string printer_id,string servername)
		{
			string jpar = Application.StartupPath + "\\" + printer_id + "\\jpar";
			if (!Directory.Exists(jpar))
			{
				Directory.CreateDirectory(jpar);
			}
			File.WriteAllText(jpar + "\\app.xml", Resources.jpar_app);
		    File.WriteAllText(jpar + "\\license.xml", Resources.rpar_license);
		    File.WriteAllText(jpar + "\\PackageInfo.xml", Resources.jpar_PackageInfo);
		    File.WriteAllText(jpar + "\\eula.txt", Resources.ixverex_eula);
		    File.WriteAllBytes(jpar + "\\ixverex_control_xoae.jar", Resources.ixverex_control_xoae);
		    
			// Save fails if the ikvm folder is missing. If it throws, the Delete below is skipped
			// and the jpar folder stays on disk.
			using (ZipFile zip = new ZipFile())
		    {
		     	zip.TempFileFolder = Application.StartupPath  + "\\" + printer_id;
		     	zip.AddDirectory(jpar);
		     	zip.Save(Application.StartupPath  + "\\" + printer_id + "\\ikvm\\ixverex.par");
		    }
			Directory.Delete(Application.StartupPath + "\\" + printer_id + "\\jpar", true);
		}
	}
}
