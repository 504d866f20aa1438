/*
 * Runs a bounded tool-using chat loop. The conversation starts from a system prompt, the caller's
 * history and the new query. Each round sends the whole conversation, with the definitions of all
 * injected tools, to the AI service. Replies and tool outputs are appended and streamed back. The
 * loop stops when a reply has no tool calls or after six rounds.
 */
using System.Runtime.CompilerServices;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Domain.Services;

public class ScholarAgent : IScholarAgent
{
    private readonly IAiService _aiService;
    /// <summary>
    /// Tool calls from the model are matched to these by function name, and the first matching
    /// definition wins.
    /// </summary>
    private readonly IEnumerable<IAgentTool> _tools;
    private readonly ILoggerService _logger;

    public ScholarAgent(IAiService aiService, IEnumerable<IAgentTool> tools, ILoggerService logger)
    {
        _aiService = aiService;
        _tools = tools;
        _logger = logger;
    }

    /// <summary>
    /// The caller's history is copied into a new list, so the replies and tool results appended
    /// here never change it.
    /// </summary>
    public async IAsyncEnumerable<ChatMessage> ExecuteTaskAsync(string userQuery, List<ChatMessage> history)
    {
        // --- STATEFUL INITIALIZATION ---
        var messages = new List<ChatMessage>
        {
            new ChatMessage { Role = "system", Content = OllamaAIPrompts.ScholarAgentSystemPrompt() }
        };
        messages.AddRange(history);
        messages.Add(new ChatMessage { Role = "user", Content = userQuery });

        // Every model call uses up one of the six rounds, including calls that return nothing.
        int maxIterations = 6;
        int currentIteration = 0;

        while (currentIteration < maxIterations)
        {
            currentIteration++;
            
            var availableToolsForAi = _tools.Select(t => t.Definition);

            var responseMessage = await _aiService.ChatWithToolsAsync(messages, availableToolsForAi);

            // --- INTROSPECTION LOGGING ---
            if (!string.IsNullOrEmpty(responseMessage.Content))
            {
                _logger.LogAgentThought($"Iteration {currentIteration}: {responseMessage.Content}");
            }

            // --- ENGINE HEURISTIC: CONTINUATION ---
            if (string.IsNullOrEmpty(responseMessage.Content) && 
                (responseMessage.ToolCalls == null || !responseMessage.ToolCalls.Any()))
            {
                // A reply with neither text nor tool calls is not stored; a nudging user message
                // is appended instead. The nudge is not yielded, so the caller never sees it.
                _logger.LogWarning($"Iteration {currentIteration}: Empty response from model. Pushing...");
                messages.Add(new ChatMessage { 
                    Role = "user", 
                    Content = "Please continue your analysis. Tell me what you've found so far and what your next step is." 
                });
                continue;
            }

            // --- TERMINATION & PERSISTENCE ---
            messages.Add(responseMessage);
            // The reply is appended before it is yielded, so the next round's request already
            // contains it.
            yield return responseMessage;

            if (responseMessage.ToolCalls != null && responseMessage.ToolCalls.Any())
            {
                foreach (var toolCall in responseMessage.ToolCalls)
                {
                    var tool = _tools.FirstOrDefault(t => t.Definition.Function.Name == toolCall.Function.Name);
                    if (tool != null)
                    {
                        _logger.LogInfo($"Agent calling tool: {toolCall.Function.Name}");
                        
                        var result = await tool.ExecuteAsync(toolCall.Function.Arguments);
                        
                        var toolMsg = new ChatMessage
                        {
                            Role = "tool",
                            Content = result,
                            ToolCallId = toolCall.Id
                        };
                        messages.Add(toolMsg);
                        yield return toolMsg; // Yield tool outputs too
                    }
                    else
                    {
                        // An unknown tool still gets a tool-role answer with the same call id, so
                        // each call in the reply is answered before the model is asked again.
                        var errorMsg = new ChatMessage
                        {
                            Role = "tool", 
                            Content = $"Error: Tool {toolCall.Function.Name} not found.",
                            ToolCallId = toolCall.Id
                        };
                        messages.Add(errorMsg);
                        yield return errorMsg;
                    }
                }
                // The model is asked again after tool results. If this was round six, the stream
                // ends on tool results with no final reply.
                continue; 
            }
            
            break;
        }
    }
}
