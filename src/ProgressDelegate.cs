/*
 * Declares a public callback type that takes no arguments and returns nothing.
 */
namespace SL
{
    public delegate void ProgressDelegate();
}
