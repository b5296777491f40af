// Stand-in for RoR2BepInExPack's asset keys (not the real key file): readable addresses the stand-in GameAssets serve.
namespace RoR2BepInExPack.GameAssetPathsBetter;

public static class RoR2_Base_Bandit2
{
    public static readonly string ResetRevolver_asset = "RoR2/Base/Bandit2/ResetRevolver.asset";
}

public static class RoR2_Base_Commando
{
    public static readonly string CommandoGrenadeProjectile_prefab = "RoR2/Base/Commando/CommandoGrenadeProjectile.prefab";
    public static readonly string FMJRamping_prefab = "RoR2/Base/Commando/FMJRamping.prefab";
    public static readonly string OmniExplosionVFXFMJ_prefab = "RoR2/Base/Commando/OmniExplosionVFXFMJ.prefab";
}

public static class RoR2_Base_Common
{
    public static readonly string MissileProjectile_prefab = "RoR2/Base/Common/MissileProjectile.prefab";
}

public static class RoR2_Base_Common_VFX
{
    public static readonly string CoinImpact_prefab = "RoR2/Base/Common/VFX/CoinImpact.prefab";
    public static readonly string OmniExplosionVFX_prefab = "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab";
    public static readonly string matGenericTrail_mat = "RoR2/Base/Common/VFX/matGenericTrail.mat";
}

public static class RoR2_Base_Drones
{
    public static readonly string Drone1BodyGun_asset = "RoR2/Base/Drones/Drone1BodyGun.asset";
    public static readonly string Drone1Body_prefab = "RoR2/Base/Drones/Drone1Body.prefab";
    public static readonly string Drone1Master_prefab = "RoR2/Base/Drones/Drone1Master.prefab";
    public static readonly string Drone1_asset = "RoR2/Base/Drones/Drone1.asset";
    public static readonly string Drone2Body_prefab = "RoR2/Base/Drones/Drone2Body.prefab";
    public static readonly string Drone2Master_prefab = "RoR2/Base/Drones/Drone2Master.prefab";
    public static readonly string Drone2_asset = "RoR2/Base/Drones/Drone2.asset";
    public static readonly string FlameDroneBodyFlamethrower_asset = "RoR2/Base/Drones/FlameDroneBodyFlamethrower.asset";
    public static readonly string matDroneBlades_mat = "RoR2/Base/Drones/matDroneBlades.mat";
}

public static class RoR2_Base_EnergizedOnEquipmentUse
{
    public static readonly string bdEnergized_asset = "RoR2/Base/EnergizedOnEquipmentUse/bdEnergized.asset";
}

public static class RoR2_Base_Huntress
{
    public static readonly string HuntressBodyGlaive_asset = "RoR2/Base/Huntress/HuntressBodyGlaive.asset";
}

public static class RoR2_Base_Merc
{
    public static readonly string MercBodyAssaulter_asset = "RoR2/Base/Merc/MercBodyAssaulter.asset";
}

public static class RoR2_Base_Missile
{
    public static readonly string texMissileLauncherIcon_png_texMissileLauncherIcon_ = "RoR2/Base/Missile/texMissileLauncherIcon.png[texMissileLauncherIcon]";
}

public static class RoR2_Base_TeamWarCry
{
    public static readonly string TeamWarCryAura_prefab = "RoR2/Base/TeamWarCry/TeamWarCryAura.prefab";
}

public static class RoR2_Base_Toolbot
{
    public static readonly string CryoCanisterBombletsProjectile_prefab = "RoR2/Base/Toolbot/CryoCanisterBombletsProjectile.prefab";
    public static readonly string ToolbotBodyFireGrenadeLauncher_asset = "RoR2/Base/Toolbot/ToolbotBodyFireGrenadeLauncher.asset";
    public static readonly string ToolbotBodyToolbotDash_asset = "RoR2/Base/Toolbot/ToolbotBodyToolbotDash.asset";
    public static readonly string ToolbotGrenadeLauncherProjectile_prefab = "RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab";
}

public static class RoR2_Base_UI
{
    public static readonly string StandardCrosshair_prefab = "RoR2/Base/UI/StandardCrosshair.prefab";
}

public static class RoR2_DLC1_VendingMachine
{
    public static readonly string VendingMachineOrbEffect_prefab = "RoR2/DLC1/VendingMachine/VendingMachineOrbEffect.prefab";
}

public static class RoR2_DLC3
{
    public static readonly string ccpDroneStandard_asset = "RoR2/DLC3/ccpDroneStandard.asset";
}

public static class RoR2_DLC3_Drone_Tech
{
    public static readonly string texDTGunnerDroneIcon_png_texDTGunnerDroneIcon_ = "RoR2/DLC3/Drone Tech/texDTGunnerDroneIcon.png[texDTGunnerDroneIcon]";
}

public static class RoR2_DLC3_Drones
{
    public static readonly string DTGunnerDroneBody_prefab = "RoR2/DLC3/Drones/DTGunnerDroneBody.prefab";
    public static readonly string DTGunnerDroneBrokenBody_prefab = "RoR2/DLC3/Drones/DTGunnerDroneBrokenBody.prefab";
    public static readonly string JunkDroneBody_prefab = "RoR2/DLC3/Drones/JunkDroneBody.prefab";
    public static readonly string JunkDroneMaster_prefab = "RoR2/DLC3/Drones/JunkDroneMaster.prefab";
    public static readonly string JunkDrone_asset = "RoR2/DLC3/Drones/JunkDrone.asset";
    public static readonly string matDrone1_A_mat = "RoR2/DLC3/Drones/matDrone1_A.mat";
    public static readonly string matDrone2_A_mat = "RoR2/DLC3/Drones/matDrone2_A.mat";
    public static readonly string matJunkDrone_mat = "RoR2/DLC3/Drones/matJunkDrone.mat";
    public static readonly string skinDTGunnerlDefault_params_asset = "RoR2/DLC3/Drones/skinDTGunnerlDefault_params.asset";
    public static readonly string skinJunkDroneBodyDefault_asset = "RoR2/DLC3/Drones/skinJunkDroneBodyDefault.asset";
    public static readonly string texJunkDroneIcon_png_texJunkDroneIcon_ = "RoR2/DLC3/Drones/texJunkDroneIcon.png[texJunkDroneIcon]";
}
