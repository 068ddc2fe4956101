// Stands in for S1API's building helper (S1API.Building.BuildManager) over the game's build manager.
using Il2CppScheduleOne.Tiles;
using S1API.Items;
using UnityEngine;
using Native = Il2CppScheduleOne.Building.BuildManager;

namespace S1API.Building;

public static class BuildManager
{
    public static GameObject CreateGridItem(ItemInstance item, Grid grid, Vector2 originCoordinate, int rotation, string guid) =>
        Native.Instance!.CreateGridItem(item.S1ItemInstance, grid, originCoordinate, rotation, guid).gameObject;

    public static GameObject CreateSurfaceItem(ItemInstance item, Il2CppScheduleOne.Building.Surface parentSurface, Vector3 relativePosition, Quaternion relativeRotation, string guid) =>
        Native.Instance!.CreateSurfaceItem(item.S1ItemInstance, parentSurface, relativePosition, relativeRotation, guid).gameObject;
}
