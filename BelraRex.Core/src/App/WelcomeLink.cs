namespace BelraRex.Core.App;

/// <summary>
/// One link on the welcome page.
/// </summary>
/// <param name="Text">The visible text.</param>
/// <param name="Url">The link's target.</param>
public sealed record WelcomeLink(string Text, string Url);
