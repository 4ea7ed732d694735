using BuckshotRoulette.Items;
using Photon.Pun;
using UnityEngine;

namespace BuckshotRoulette.Shells;

/// <summary>
/// Выстрел дробовика заранее известным патроном: боевой идёт через ванильный
/// ShootRPC, холостой — только эффектами, отдачей и расходом заряда.
/// </summary>
internal static class BuckshotFire
{
    /// <summary>
    /// Боевой патрон стреляет ванильным путём с выданным номером выстрела;
    /// холостой проигрывает эффекты у всех, а отдачу, шум и расход считает хост.
    /// </summary>
    internal static void Execute(ItemGun gun, bool live, int shotId, PhotonMessageInfo info = default)
    {
        if (live)
        {
            // A non-zero Pending is what lets the ShotTagGunShot prefix allow ShootRPC on a
            // shotgun with shells. The finally block resets it even if the shot throws.
            ShotTag.Pending = shotId;
            try
            {
                gun.ShootRPC(info);
            }
            finally
            {
                ShotTag.Pending = 0;
            }
            return;
        }

        GunFx.Blank(gun.gunMuzzle);
        gun.StartTriggerAnimation();

        // Clients only play the blank's effects. Investigate noise, recoil, battery and sawed-off
        // use are applied once, by the host.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        if (gun.investigateRadius > 0f && EnemyDirector.instance != null)
            EnemyDirector.instance.SetInvestigate(gun.transform.position, gun.investigateRadius, false);

        var physGrab = gun.GetComponent<PhysGrabObject>();
        if (physGrab != null && physGrab.rb != null)
            physGrab.rb.AddForceAtPosition(-gun.gunMuzzle.forward * gun.gunRecoilForce, gun.gunMuzzle.position, ForceMode.Impulse);

        // A blank uses one full bar of battery.
        gun.GetComponent<ItemBattery>().RemoveFullBar(1);

        var sawedOff = gun.GetComponent<SawedOff>();
        if (sawedOff != null && sawedOff.Active) sawedOff.Consume(0);
    }
}
