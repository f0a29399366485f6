// NoUI must stay last: InGameUI.SelectNextHideState wraps at it.
public enum HideUIState
{
    Normal,
    NoUI
}
