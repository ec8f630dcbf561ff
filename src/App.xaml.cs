using System.Windows;

namespace JalveRen
{
    public partial class App : Application
    {
    }
}
