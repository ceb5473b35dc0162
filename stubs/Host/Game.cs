// Stand-ins for the game's own types that the plug-in reaches by name: plain fields and a little
// real work (health goes down when hurt and up when healed, an enemy falls at zero health, a
// valuable counts once it lies in the extraction point, a hinge turns its panel).
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool RunIsLevel() => Level.IsLevel;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
}

public static class GameManager { public static bool Multiplayer() => PhotonNetwork.InRoom; }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public bool isDisabled, isDead, deadSet, spectating;
}

public class PlayerController : MonoBehaviour { public static PlayerController instance; }

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByPlayer) { health = Mathf.Max(0, health - damage); }
    public void HealOther(int healAmount, bool effect) { health = Mathf.Min(maxHealth, health + healAmount); }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public bool dead, grabbed, grabbedLocal, grabbedByLocalPlayer;
    public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>();
    public bool isMaster => SemiFunc.IsMasterClientOrSingleplayer();
}

/// <summary>
/// Keeps the panel on its upright joint: after each physics step the pivot is put back, and the
/// panel turns about the vertical by the spin the forces gave it, within the joint's limits.
/// </summary>
public class PhysGrabHinge : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public HingeJoint joint;
    public Transform hingePoint;
    public bool closed = true;
    private Vector3 pivot;
    private void Start() { pivot = hingePoint.position; }
    private void Update()
    {
        var rb = physGrabObject.rb; float spin = rb.angularVelocity.y;
        float angle = Mathf.Clamp(joint.angle + spin * Mathf.Rad2Deg * Time.deltaTime, joint.limits.min, joint.limits.max);
        transform.eulerAngles += new Vector3(0f, angle - joint.angle, 0f);
        transform.position += pivot - hingePoint.position;
        rb.velocity = Vector3.zero; rb.angularVelocity = new Vector3(0f, spin, 0f);
        closed = Mathf.Abs(joint.angle) < 5f;
    }
}

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public int dollarValue;
}

public class ExtractionPoint : MonoBehaviour
{
    public bool isShop;
    /// <summary>Valuables within the zone: 1.8 m from its centre across the floor and 2 m above or below it.</summary>
    public int Haul => FindObjectsOfType(typeof(ValuableObject)).Cast<ValuableObject>().Where(v =>
    {
        var d = v.transform.position - transform.position; d.y = 0f;
        return d.magnitude <= 1.8f && Mathf.Abs(v.transform.position.y - transform.position.y) <= 2f;
    }).Sum(v => v.dollarValue);
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public ExtractionPoint extractionPointCurrent;
    public bool extractionPointActive = true, allExtractionPointsCompleted;
}

public class EnemyParent : MonoBehaviour { public bool Spawned = true, SetupDone = true; }

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyParent EnemyParent;
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
    public Enemy enemy;
    public EnemyParent enemyParent;
    public bool dead;
    /// <summary>At zero health the enemy dies and its whole body leaves the level.</summary>
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        if (healthCurrent == 0) { dead = true; enemyParent.gameObject.SetActive(false); }
    }
}

public class EnemyBombThrowerHead : MonoBehaviour { }
public class LevelPoint : MonoBehaviour { }
public class ItemDroneFeather : MonoBehaviour { }
public class ItemToggle : MonoBehaviour { public bool toggleState; }
public class ItemEquippable : MonoBehaviour { public bool isEquipped; }
