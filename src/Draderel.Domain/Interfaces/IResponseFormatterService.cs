/*
 * Turns raw AI reply text into its display form.
 */
namespace Draderel.Domain.Interfaces;

public interface IResponseFormatterService
{
    string Format(string text);
}
