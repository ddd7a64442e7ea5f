namespace Lanverex.UI.Shared;

/// <summary>Aviso permanente de modo Entrenamiento: guarda si esta activo y avisa a quien escuche cuando cambia.</summary>
public sealed class TrainingNotice
{
    public bool Active { get; private set; }

    public event Action? Changed;

    public void Set(bool active)
    {
        // Repeating the current value raises no event, so listeners hear only real changes.
        if (active == Active)
            return;
        Active = active;
        Changed?.Invoke();
    }
}
