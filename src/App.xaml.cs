using System.Windows;

namespace SelreNex
{
    public partial class App : Application
    {
    }
}
