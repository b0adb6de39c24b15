using System; using System.IO; using System.Windows.Forms;
namespace MelviRo.Maxxforce {
static class Program {
 /// <summary>
 /// Opens the Workbench on a storage root under the user's local application data, where sessions/,
 /// driver-captures/ and the simulator's saves are kept. A file given on the command line opens the
 /// read-only preview of that file instead of the normal window.
 /// </summary>
 [STAThread]
 static void Main(string[] args){string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MelviRo","Maxxforce");Directory.CreateDirectory(root);Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);var form=new Workbench(root,args.Length>0);if(args.Length>0)try{form.PreviewFile(args[0]);}catch(Exception ex){MessageBox.Show(form,ex.Message);}Application.Run(form);}
}}
