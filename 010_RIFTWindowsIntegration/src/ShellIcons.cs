namespace RIFT.WindowsIntegration;
// PLACEHOLDER: to be written (issue 8).
public sealed class ShellIcon { }
public static class ShellIcons { }
