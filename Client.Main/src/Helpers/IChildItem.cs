/*
 * Lets an object expose a settable reference to its class-typed parent.
 */
namespace Client.Main.Helpers;

public interface IChildItem<T> where T : class
{
    T Parent { get; set; }
}
