namespace DalnoRex.Core;

public enum BackView { Home, Section, Search, Settings, Detail }

public enum BackAction { None, GoHome, CloseDialog, GoBack }

public enum PlayerGestureAction { None, ToggleFullscreen, ExitFullscreen, ClosePlayer }

public enum PanelGuardMode { Active, Off, Strict }

public enum PanelBlockKind { None, Maintenance, UpdateRequired }

public enum RenewalState { None, Days, Last, Expired }
