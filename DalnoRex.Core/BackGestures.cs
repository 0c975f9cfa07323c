namespace DalnoRex.Core;

public static class BackGestures
{
    public static bool IsBackGesture(int msg, long wParam, long lParam) => msg switch
    {
        PlayerGestures.WmKeyDown or PlayerGestures.WmSysKeyDown => (wParam & 0xFFFF) == PlayerGestures.VkEscape,
        PlayerGestures.WmXButtonDown => ((wParam >> 16) & 0xFFFF) == PlayerGestures.XButton1,
        PlayerGestures.WmAppCommand => ((lParam >> 16) & 0xFFF) == PlayerGestures.AppCommandBrowserBackward,
        _ => false
    };

    public static BackAction Decide(BackView view) => view switch
    {
        BackView.Section => BackAction.GoHome,
        BackView.Search => BackAction.GoHome,
        BackView.Settings => BackAction.CloseDialog,
        BackView.Detail => BackAction.GoBack,
        _ => BackAction.None
    };

    public static BackAction DecideMessage(int msg, long wParam, long lParam, BackView view) =>
        IsBackGesture(msg, wParam, lParam) ? Decide(view) : BackAction.None;
}
