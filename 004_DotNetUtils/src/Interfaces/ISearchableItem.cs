/*
 * An item that exposes a string key through GetKey.
 */
namespace DotNetUtils.Interfaces;

public interface ISearchableItem
{
    string GetKey();
}
