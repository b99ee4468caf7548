/*
 * Declares an entry point that does nothing when the program runs.
 */
namespace setup
{
    class Program
    {
        static void Main(string[] args)
        {
	    }
	}
}
