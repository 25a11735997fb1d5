// Stand-in for vapp.exe, the measurement application.
namespace vapp
{
    static class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
