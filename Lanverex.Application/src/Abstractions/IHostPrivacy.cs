/*
 * Contract that takes text and returns a hidden form of it.
 */
namespace Lanverex.Application.Abstractions;

public interface IHostPrivacy
{
    string Hide( string text );
}
