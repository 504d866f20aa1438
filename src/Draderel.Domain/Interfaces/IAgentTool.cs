/*
 * A tool the agent can call: its schema, plus an executor that returns text.
 */
using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

public interface IAgentTool
{
    ToolDefinition Definition { get; }
    Task<string> ExecuteAsync(Dictionary<string, object> arguments);
}
