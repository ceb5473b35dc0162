// Stand-in for a loaded game level: floor, walls, the local player and a second player, loot, an
// extraction point, a door, a cabinet, one enemy and a Feather Drone. Report prints their state.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class Level
{
    public static bool IsLevel { get; private set; }

    private static GameObject Box(string name, Vector3 centre, Vector3 size, Transform parent = null)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name; box.transform.parent = parent; box.transform.position = centre; box.transform.localScale = size;
        return box;
    }

    private static PhysGrabObject Grabbable(GameObject g, float mass)
    {
        var rb = g.AddComponent<Rigidbody>(); rb.mass = mass;
        var grab = g.AddComponent<PhysGrabObject>(); grab.rb = rb; return grab;
    }

    private static PlayerAvatar Player(string name, Vector3 at, bool mine, int health)
    {
        var root = new GameObject(name); root.transform.position = at;
        Box(name + " Body", at + Vector3.up, new Vector3(.6f, 2f, .6f), root.transform);
        var avatar = root.AddComponent<PlayerAvatar>();
        // In this stub a view's ownership is just a flag that can be set; in Photon PUN, IsMine
        // cannot be assigned and follows the view's owner. Here this flag alone decides which of
        // the two avatars counts as the local player.
        avatar.photonView = root.AddComponent<PhotonView>(); avatar.photonView.IsMine = mine;
        avatar.playerHealth = root.AddComponent<PlayerHealth>(); avatar.playerHealth.health = health;
        return avatar;
    }

    private static void Valuable(string name, Vector3 at, int value, float size)
    {
        var g = Box(name, at + Vector3.up * size / 2f, Vector3.one * size);
        var valuable = g.AddComponent<ValuableObject>();
        valuable.physGrabObject = Grabbable(g, 2f); valuable.rb = valuable.physGrabObject.rb; valuable.dollarValue = value;
    }

    /// <summary>A panel, wide along z, that swings open about an upright hinge at one edge.</summary>
    private static void Hinged(string name, Vector3 centre, Vector3 size, Transform parent)
    {
        var panel = Box(name, centre, size, parent);
        var grab = Grabbable(panel, 8f); grab.rb.useGravity = false;
        var joint = panel.AddComponent<HingeJoint>(); joint.axis = Vector3.up; joint.useLimits = true; joint.limits = new JointLimits { min = -100f, max = 100f };
        var hinge = panel.AddComponent<PhysGrabHinge>(); hinge.physGrabObject = grab; hinge.joint = joint;
        hinge.hingePoint = new GameObject(name + " Hinge").transform; hinge.hingePoint.parent = panel.transform;
        hinge.hingePoint.position = centre - new Vector3(0f, 0f, size.z / 2f);
        joint.anchor = hinge.hingePoint.localPosition;
    }

    public static void Build()
    {
        Box("Floor", new Vector3(0, -.5f, 0), new Vector3(40, 1, 40));
        // A wall between the player and the vase, and a room to the east whose doorway has a door.
        Box("Wall", new Vector3(0, 1.25f, 6), new Vector3(6, 2.5f, .3f));
        Box("Room Wall North", new Vector3(13, 1.25f, 3), new Vector3(6, 2.5f, .3f));
        Box("Room Wall South", new Vector3(13, 1.25f, -3), new Vector3(6, 2.5f, .3f));
        Box("Room Wall East", new Vector3(16, 1.25f, 0), new Vector3(.3f, 2.5f, 6));
        Box("Room Wall West A", new Vector3(10, 1.25f, 1.9f), new Vector3(.3f, 2.5f, 2.2f));
        Box("Room Wall West B", new Vector3(10, 1.25f, -1.9f), new Vector3(.3f, 2.5f, 2.2f));
        var doorway = new GameObject("Doorway");
        Hinged("Door", new Vector3(10, 1.05f, 0), new Vector3(.08f, 2f, 1.5f), doorway.transform);
        var cabinet = Box("Cabinet", new Vector3(-5, .6f, -2), new Vector3(.6f, 1.2f, 1f));
        Hinged("Cabinet Door", new Vector3(-4.66f, .6f, -2), new Vector3(.06f, 1f, .8f), cabinet.transform);

        var local = Player("Player", Vector3.zero, true, 70);
        PlayerAvatar.instance = local; PlayerController.instance = local.gameObject.AddComponent<PlayerController>();
        var eye = new GameObject("Camera").AddComponent<Camera>().transform;
        eye.parent = local.transform; eye.localPosition = new Vector3(0, 1.6f, 0);
        Player("Player 2", new Vector3(3, 0, 1), false, 100);

        Valuable("Valuable Vase", new Vector3(0, 0, 9), 1200, .4f);
        Valuable("Valuable Clock", new Vector3(5, 0, -3), 800, .4f);
        Valuable("Valuable Orb", new Vector3(-3, 0, 4), 2500, .3f);
        Valuable("Valuable Statue", new Vector3(13, 0, 0), 3000, .5f);
        var extraction = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        extraction.transform.position = new Vector3(-8, 0, -6);
        RoundDirector.instance = new GameObject("Round Director").AddComponent<RoundDirector>();
        RoundDirector.instance.extractionPointCurrent = extraction;

        var enemy = new GameObject("Enemy"); enemy.transform.position = new Vector3(-6, 0, 7);
        var parent = enemy.AddComponent<EnemyParent>();
        var body = Box("Enemy Body", new Vector3(-6, 1, 7), new Vector3(.8f, 2f, .8f), enemy.transform);
        var health = body.AddComponent<EnemyHealth>();
        health.enemy = body.AddComponent<Enemy>(); health.enemy.CenterTransform = body.transform; health.enemy.EnemyParent = parent; health.enemyParent = parent;

        var drone = Box("Item Drone Feather", new Vector3(1.5f, .15f, -.5f), new Vector3(.3f, .3f, .3f));
        var droneGrab = Grabbable(drone, .5f);
        drone.AddComponent<ItemDroneFeather>(); drone.AddComponent<ItemToggle>(); drone.AddComponent<ItemEquippable>();
        droneGrab.photonView = drone.AddComponent<PhotonView>(); droneGrab.photonView.ViewID = 1001; droneGrab.photonView.ObservedComponents.Add(droneGrab);

        foreach (var at in new[] { new Vector3(-8, 0, 8), new Vector3(8, 0, -8), new Vector3(13, 0, 1) })
            new GameObject("Level Point").AddComponent<LevelPoint>().transform.position = at;
        IsLevel = true;
    }

    /// <summary>Leaves the level: everything but kept objects goes, and the game is in a menu.</summary>
    public static void Unload() { IsLevel = false; PlayerAvatar.instance = null; PlayerController.instance = null; RoundDirector.instance = null; }

    private static string At(Vector3 p) => "(" + p.x.ToString("0.00") + ", " + p.y.ToString("0.00") + ", " + p.z.ToString("0.00") + ")";

    /// <summary>One line per player, companion (ending with how high its chassis bobs or dances on it), valuable, door, enemy, drone and the room.</summary>
    public static IEnumerable<string> Report()
    {
        var objects = World.Objects.Where(g => g.activeInHierarchy).ToList();
        foreach (var a in Object.FindObjectsOfType(typeof(PlayerAvatar)).Cast<PlayerAvatar>())
            yield return "player " + a.name + " " + At(a.transform.position) + " health " + a.playerHealth.health + "/" + a.playerHealth.maxHealth;
        foreach (var g in objects.Where(g => g.name.StartsWith("VelriRix_") && g.transform.parent == null))
        {
            var parts = g.GetComponentsInChildren<Transform>(true);
            string On(string part) => parts.Any(t => t.name == part && t.gameObject.activeInHierarchy) ? " " + part.ToLower() : "";
            var chassis = parts.FirstOrDefault(t => t.name == "Chassis");
            var paints = g.GetComponentsInChildren<Renderer>().SelectMany(r => r.sharedMaterials).Select(m => m.color).Distinct()
                .Select(c => c.r.ToString("0.00") + "/" + c.g.ToString("0.00") + "/" + c.b.ToString("0.00"));
            yield return "companion " + g.name + " " + At(g.transform.position) + " size " + g.transform.localScale.x.ToString("0.00") +
                On("Antenna") + On("Companion Cape") + (g.GetComponentsInChildren<Light>().Any(l => l.enabled) ? " lamp" : "") + " paint " + string.Join(" ", paints) +
                (chassis != null ? " chassis height " + chassis.localPosition.y.ToString("0.00") : "");
        }
        foreach (var v in Object.FindObjectsOfType(typeof(ValuableObject)).Cast<ValuableObject>())
            yield return "valuable " + v.name + " " + At(v.transform.position) + " $" + v.dollarValue;
        foreach (var e in Object.FindObjectsOfType(typeof(ExtractionPoint)).Cast<ExtractionPoint>())
            yield return "extraction " + At(e.transform.position) + " haul $" + e.Haul;
        foreach (var h in Object.FindObjectsOfType(typeof(PhysGrabHinge)).Cast<PhysGrabHinge>())
            yield return "hinge " + h.name + " angle " + h.joint.angle.ToString("0") + (h.closed ? " closed" : " open");
        foreach (var e in Object.FindObjectsOfType(typeof(EnemyHealth)).Cast<EnemyHealth>())
            yield return "enemy " + e.name + " " + At(e.transform.position) + " health " + e.healthCurrent;
        foreach (var d in Object.FindObjectsOfType(typeof(ItemDroneFeather)).Cast<ItemDroneFeather>())
            yield return "drone " + At(d.transform.position);
        yield return "room " + (!PhotonNetwork.InRoom ? "offline" : (PhotonNetwork.IsMasterClient ? "host" : "guest") +
            " actor " + PhotonNetwork.LocalPlayer.ActorNumber + ", others " + PhotonNetwork.PlayerListOthers.Length);
    }
}
