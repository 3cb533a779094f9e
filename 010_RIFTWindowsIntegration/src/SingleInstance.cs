namespace RIFT.WindowsIntegration;
// PLACEHOLDER: to be written (issue 8).
public sealed class SingleInstance : IDisposable { public SingleInstance(Action onActivated) { } public bool IsPrimary => true; public Task ActivatePrimaryAsync() => Task.CompletedTask; public void Dispose() { } }
