/*
 * Checks EnemyTarget against the enemy that Play.Start places on the host's level. It covers
 * liveness, contact and approach from chosen points, and that Hit returns the damage actually
 * taken.
 */
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    public class CombatTests
    {
        [Fact]
        public void EnemyTargetFindsItsPartsReachesItsBodyAndCountsRealDamage()
        {
            Play.Start();
            var health = (EnemyHealth)Object.FindObjectsOfType(typeof(EnemyHealth))[0];
            var target = EnemyTarget.FromHealth(health);
            Assert.True(target.Alive);
            Assert.True(target.Contact(new Vector3(-6, 1, 5), null, out Vector3 hit, out float distance));
            Assert.Equal(1.6f, distance, 3);
            Assert.False(target.Contact(new Vector3(-6, 1, 4), null, out _, out _));
            Assert.True(target.Approach(new Vector3(-6, .08f, 2), null, 0, 1, out Vector3 stand));
            Assert.True(Vector3.Distance(stand, new Vector3(-6, .08f, 7)) < 1.8f, stand.ToString());
            Assert.Equal(30, target.Hit(target.HurtMethod(), 30, new Vector3(-6, 1, 5), hit));
            // Alive depends on the parent's Spawned flag as well as on health.
            health.enemyParent.Spawned = false;
            Assert.False(target.Alive);
            health.enemyParent.Spawned = true;
            // After 30 of 100 health is gone, a 100-point hit counts only the remaining 70 and
            // leaves the enemy dead.
            Assert.Equal(70, target.Hit(target.HurtMethod(), 100, new Vector3(-6, 1, 5), hit));
            Assert.False(target.Alive);
        }
    }
}
