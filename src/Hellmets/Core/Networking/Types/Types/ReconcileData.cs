using System.Collections.Generic;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.Networking.Types.Types;

/// <summary>
/// A whole world snapshot: the live count of each entity kind, their models and this tick's
/// events. A struct, because NetworkExtensions fills a default value field by field.
/// </summary>
public struct ReconcileData
{
    public int _baseCount;
    public int _boxCount;
    public int _hellmetCount;
    public int _itemCount;
    public int _vehicleCount;
    public int _projectileCount;
    public int _towerCount;

    public BaseModel[] _baseModels;
    public BoxModel[] _boxModels;
    public HellmetModel[] _hellmetModels;
    public ItemModel[] _itemModels;
    public VehicleModel[] _vehicleModels;
    public ProjectileModel[] _projectileModels;
    public TowerModel[] _towerModels;

    public List<HitScanEvent> _hitScanEvents;
    public List<MeleeEvent> _meleeEvents;
    public List<LostEvent> _lostEvents;
}
