/*
 * Installer picked up through RunInstaller(true) during service setup. It registers a service
 * process installer and a service installer whose service name is the same string as
 * ix.ServiceName.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace LocationEngineService
{
  /// <summary>
  /// This class is run when the setup project installs.
  /// </summary>
  [RunInstaller(true)]
  public class ProjectInstaller : System.Configuration.Install.Installer
  {
    //Required standard designer thingie
    private IContainer components;
    private System.ServiceProcess.ServiceProcessInstaller IXLocationServiceProcessInstaller;
    private System.ServiceProcess.ServiceInstaller IXLocationServiceInstaller;

    public ProjectInstaller()
    {
      InitializeComponent();
    }

    #region setup stuff

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // Components are disposed only when Dispose is called explicitly, not from a finalizer.
      if(disposing)
      {
        if (components != null) 
        {
          components.Dispose();
        }
      }
      base.Dispose (disposing);
    }

    /// <summary>
    /// Both installers are added to Installers so that install and uninstall run them; Username and
    /// Password are left null here.
    /// </summary>
    private void InitializeComponent()
    {
            this.IXLocationServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.IXLocationServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // ProjectInstaller1
            // 
            this.IXLocationServiceProcessInstaller.Password = null;
            this.IXLocationServiceProcessInstaller.Username = null;
            // 
            // ProjectInstaller2
            // 
            this.IXLocationServiceInstaller.ServiceName = "Honeywell-IX-LE";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.IXLocationServiceProcessInstaller,
            this.IXLocationServiceInstaller});
    }
    #endregion

  }
}
