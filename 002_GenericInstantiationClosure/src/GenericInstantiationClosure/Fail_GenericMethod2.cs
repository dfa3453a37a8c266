/*
 * Main starts a generic method that calls itself with a deeper nested type argument each time, so
 * its instantiations never close.
 */
namespace GenericInstantiationClosure.Fail_GenericMethod2
{
    public class Fail_GenericMethod_C
    {
        public static void Compute<U>()
        {
            // No stopping case: Compute<int> calls Compute<Sub<int>>, which calls
            // Compute<Sub<Sub<int>>>, and so on.
            Compute<Sub<U>>();
        }

        public class Sub<T>{}
    }

    public class Bench
    {
        public static void Main()
        {
            Fail_GenericMethod_C.Compute<int>();
        }
    }
}
