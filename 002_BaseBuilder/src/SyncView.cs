namespace BaseBuilder;

// The view a client hands its build link: accepted worlds instead of life
// checks, and door presentation behind the prediction seam the host exposes.
internal class SyncView
{
    private readonly BuilderMod _mod;

    internal SyncView(BuilderMod mod) => _mod = mod;

    /// <summary>
    /// Every member is virtual so a test double can stand in for the mod without a live game.
    /// </summary>
    internal virtual World State => _mod.State;
    internal virtual bool WorldReady => _mod.WorldReady;
    internal virtual bool UsePurchasedKits => _mod.UsePurchasedKits;

    internal virtual void Accept(World world) => _mod.AcceptSnapshot(world);
    internal virtual void Notify(string text) => _mod.Notify(text, 4f);
    internal virtual void Edited(BuildRequest request, World before, World after) => _mod.RecordClientEdit(request, before, after);
    internal virtual void PredictLights(World before, World after) => _mod.PredictLights(before, after);
    /// <summary>
    /// Null means no door prediction is pending for this id.
    /// </summary>
    internal virtual bool? PredictDoor(string id) => _mod.PredictDoor(id);
    internal virtual void ShowDoor(string id, bool open) => _mod.SetDoorView(id, open);
    internal virtual void UndoDoor(string id) => _mod.UndoDoorPrediction(id);
}
