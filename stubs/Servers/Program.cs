// The stand-in servers as one program, until stopped.
namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
