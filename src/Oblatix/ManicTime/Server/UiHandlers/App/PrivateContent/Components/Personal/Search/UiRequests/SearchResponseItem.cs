namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

/// <summary>
/// One item of a search result.
/// </summary>
public abstract record SearchResponseItem;
