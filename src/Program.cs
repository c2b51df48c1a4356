/*
 * Process entry point. All argument handling and mode selection happen in OzProgram.Start.
 */
namespace Ozeki
{
    public class Program
    {
        static void Main(string[] args)
        {
            OzProgram.Start(args);
        }
    }
}
