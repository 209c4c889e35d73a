/*
 * Installer found through RunInstaller; InitializeComponent adds the service account and service
 * registration settings.
 */
using System.Configuration.Install;
using System.ComponentModel;

namespace WEB2APIHostelWorldSend {
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }
    }
}
