/*
 * Runs a query together with earlier chat history, streaming back messages.
 */
using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

public interface IScholarAgent
{
    IAsyncEnumerable<ChatMessage> ExecuteTaskAsync(string userQuery, List<ChatMessage> history);
}
