/*
 * Reply record naming a request Id, whether it succeeded and an optional error.
 */
namespace ZalsaRia.App.Services;

public sealed record RenderWorkerResponse(string Id, bool Success, string? Error = null);
