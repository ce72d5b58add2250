/*
 * Marks the installers for installation tools, registering the service under LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace PLSReadSql
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
