/*
 * Maps values for one named parameter in one named category. Map takes an integer and UnMap takes
 * a string, each returning an object.
 */
namespace Assemble.Domain.Interfaces
{
    public interface IEnumerationMapper
    {
        /// <summary>
        /// HasValues, GetValues and GetProperValue take the same parameter and category pair, so
        /// all five members address one value list.
        /// </summary>
        object Map(string parameterName, int value, string categoryName);
        object UnMap(string parameterName, string value, string categoryName);
        bool HasValues(string parameterName, string categoryName);
        System.Collections.Generic.List<string> GetValues(string parameterName, string categoryName);
        string GetProperValue(string parameterName, string categoryName, string value);
    }
}
