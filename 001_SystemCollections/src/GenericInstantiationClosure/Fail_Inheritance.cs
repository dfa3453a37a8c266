/*
 * Defines a generic class whose base type wraps its own parameter in more layers, and instantiates
 * it from Main.
 */
namespace GenericInstantiationClosure.Fail_Inheritance
{
    public class Fail_B <U>
    {
        public Fail_B () { }
    }

    /// <summary>
    /// Fail_A&lt;int&gt; has base Fail_B&lt;Fail_A&lt;Fail_A&lt;int&gt;&gt;&gt;, which names
    /// Fail_A&lt;Fail_A&lt;int&gt;&gt;, whose base nests deeper again, without end.
    /// </summary>
    public class Fail_A <T> : Fail_B <Fail_A <Fail_A <T>>>
    {
        public Fail_A() { }
    }

    public class Bench
    {
        public static void Main ()
        {
            Fail_A<int> a = new Fail_A<int>();
        }
    }
}
