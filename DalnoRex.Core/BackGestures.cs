namespace DalnoRex.Core;

public static class BackGestures
{
    public static bool IsBackGesture(int msg, long wParam, long lParam) => msg switch
    {
        0x0100 or 0x0104 => (int)(wParam & 0xFFFF) == 0x1B,
        0x020B => (int)((wParam >> 16) & 0xFFFF) == 1,
        0x0319 => (int)((lParam >> 16) & 0xFFF) == 1,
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
