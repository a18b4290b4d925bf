/*
 * A delegate type for callbacks that take nothing and return nothing.
 */
namespace WelraRix.Eftpos.Base
{
    public delegate void BasicDelegate();
}
