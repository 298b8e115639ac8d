/*
 * Entry point that returns XslTransform.Transform's result for the arguments as the exit code.
 */
namespace MIRIVIA
{
    public class Program
    {
        public static int Main(string[] args)
        {
            return new XslTransform().Transform(args);
        }
    }
}
