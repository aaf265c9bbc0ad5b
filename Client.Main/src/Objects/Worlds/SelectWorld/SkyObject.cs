/*
 * Loads a sky object's model from the Object94 folder, choosing the file by Type, with lighting
 * turned off and two-sided meshes requested before the base load runs.
 */
using Client.Main.Content;
using Client.Main.Graphics;
using Client.Main.Models;

namespace Client.Main.Objects.Worlds.SelectWorld;

public class SkyObject : ModelObject
{
    protected override bool ForceTwoSidedMeshes => true;

    public override async Task Load()
    {
        // One-based and padded to two digits: Type 0 loads Object01.bmd.
        var type = (this.Type + 1).ToString().PadLeft(2, '0');
        this.Model = await BMDLoader.Instance.Prepare($"Object94/Object{type}.bmd");
        this.LightEnabled = false;
        await base.Load();
    }
}
