/*
 * Melee weapon: each swing picks the closest hellmet on foot that can be damaged, lies inside the
 * forward cone and within range, and deals flat scaled damage to it. A lethal hit goes through the
 * world's kill path; any other hit writes the reduced health back and raises the combat alarm. A
 * melee event is queued for every swing, hit or miss.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Types;

public sealed class MeleeBehaviour : WeaponBehaviour
{
    public MeleeBehaviour(byte damage, float range, float coneDegrees)
    {
        Damage = damage;
        Range = range;
        ConeDegrees = coneDegrees;
    }

    public byte Damage { get; }
    public float Range { get; }
    public float ConeDegrees { get; }

    // Die naechste Figur in Kegel UND Range bekommt den Schlag, ohne Falloff.
    public override void Shoot(World world, ref HellmetState hellmet, AttackEvent attackEvent)
    {
        Vector3 forward = Vector3Extensions.Forward.RotateY(hellmet._yaw);
        byte targetId = 0;
        float best = float.MaxValue;
        // ConeDegrees is a half-angle: degrees become radians, and the dot test compares against
        // the cosine, so 45 gives 0.707 and a cone 90 degrees wide.
        float cos = MathF.Cos(ConeDegrees * 0.017453292f);
        // Squared distances avoid a square root for each target.
        float rangeSquared = Range * Range;
        int damage = world.ScaleDamage(Damage, hellmet._isSuper);

        for (int i = 0; i < world._hellmetCount; i++)
        {
            HellmetState target = world._hellmets[i];
            if (target._id == hellmet._id || target._vehicleId != 0 || !world.CanDamage(hellmet._baseId, target._baseId))
                continue;

            Vector3 toTarget = target._position - hellmet._position;
            float distSq = toTarget.LengthSquared();
            // A target at the same spot has no direction to normalise, so it is skipped.
            if (distSq < 0.0001f)
                continue;

            Vector3 dir = toTarget.Normalized();
            // An equal distance fails the test against best, so a tie keeps the hellmet found
            // first.
            if (Vector3.Dot(forward, dir) < cos || distSq > rangeSquared || distSq >= best)
                continue;

            best = distSq;
            targetId = target._id;
        }

        if (targetId != 0)
        {
            int index = world.GetHellmetById(targetId, out HellmetState victim);
            // Health at or below the damage kills. Otherwise the damage is below a byte health, so
            // the cast and the subtraction cannot wrap.
            if (victim._health <= damage)
            {
                world.KillHellmet(hellmet._id, in victim);
            }
            else
            {
                victim._health -= (byte)damage;
                world._hellmets[index] = victim;
                world.RaiseCombatAlarm(victim._baseId, hellmet._baseId);
            }
        }

        // Auch fehlgeschlagene Schlaege (Luft) gehen raus.
        world._meleeEvents.Add(new MeleeEvent
        {
            _hellmetId = attackEvent._hellmetId,
            _ownerId = attackEvent._playerId
        });
    }
}
