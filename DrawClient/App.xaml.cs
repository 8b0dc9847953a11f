using GroupLab.iNetwork.Tcp;
using System.Windows;

namespace DrawClient
{
    public partial class App : Application
    {
    }
}
