/*
 * Builds one decorative companion robot as a tree of Unity GameObjects under a single root, then
 * poses it from a time value each frame. The constructor creates three shared materials and
 * chooses a body builder by kind. Each builder stores the transforms that the animation code moves
 * later: rotors, legs, jaws, tail, head or arms. Callers drive the robot with Animate or Dance,
 * restyle it with Apply and SetCape, and trigger reactions with Bite and Strike, which set
 * deadlines that Animate compares with the time it is given. Every material and mesh created is
 * recorded so that Dispose can destroy them along with the root.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VelriRix
{
    /// <summary>
    /// The class is not a MonoBehaviour, so code outside it must call Animate every frame and
    /// Dispose when the robot is no longer needed.
    /// </summary>
    internal sealed class MiniBot
    {
        /// <summary>
        /// Parts are built under a chassis node, then a spotlight is added, then Apply sets the
        /// catalog color at size 1 with the lamp, glow and antenna on. The kind's enum value is
        /// used as an index into CompanionCatalog.Colors, so that array needs an entry at that
        /// position.
        /// </summary>
        internal MiniBot(Vector3 location, CompanionKind kind = CompanionKind.MiniSemibot)
        {
            Kind = kind;
            Root = new GameObject("VelriRix_" + kind);
            Root.transform.position = location;
            // If any step throws, such as Paint finding no usable shader, the catch destroys the
            // root and every material and mesh recorded so far, then rethrows, so no half-built
            // robot is left in the scene.
            try
            {
                // Root carries the world position and scale; chassis is the node that bobbing,
                // striking and dancing move, so these poses never change where the root stands.
                chassis = new GameObject("Chassis").transform; chassis.SetParent(Root.transform, false);
                
                // All parts share these three materials. Apply recolors shell and eye, so every
                // part that uses them changes at once, while dark keeps its color.
                shell = Paint(new Color(0.95f, 0.18f, 0.95f)); 
                dark = Paint(new Color(0.045f, 0.055f, 0.075f)); 
                eye = Paint(Color.cyan);

                // Any kind not matched below, including MiniSemibot, gets the default humanoid
                // body, which is the only body that assigns leftArm and rightArm.
                if (kind == CompanionKind.PrivelixBot) BuildPrivelixBot();
                else if (kind == CompanionKind.GuardianDrone) BuildDrone();
                else if (kind == CompanionKind.RoboticPet) BuildPet();
                else if (kind == CompanionKind.GhostCompanion) BuildGhost();
                else if (kind == CompanionKind.SpiderBot) BuildSpider();
                else
                {
                    Part("Body", PrimitiveType.Capsule, chassis, new Vector3(0, 0.43f, 0), new Vector3(.38f, .31f, .34f), shell);
                    Part("Head", PrimitiveType.Sphere, chassis, new Vector3(0, .91f, 0), new Vector3(.62f, .45f, .5f), shell);
                    Part("Visor", PrimitiveType.Sphere, chassis, new Vector3(0, .91f, 0.205f), new Vector3(.48f, .27f, .16f), dark);
                    Part("Eye L", PrimitiveType.Sphere, chassis, new Vector3(-.105f, .92f, 0.275f), new Vector3(.12f, .13f, .06f), eye);
                    Part("Eye R", PrimitiveType.Sphere, chassis, new Vector3(.105f, .92f, 0.275f), new Vector3(.12f, .13f, .06f), eye);
                    leftArm = Part("Arm L", PrimitiveType.Capsule, chassis, new Vector3(-.29f, .43f, 0), new Vector3(.13f, .22f, .13f), shell);
                    rightArm = Part("Arm R", PrimitiveType.Capsule, chassis, new Vector3(.29f, .43f, 0), new Vector3(.13f, .22f, .13f), shell);
                    Part("Foot L", PrimitiveType.Cube, chassis, new Vector3(-.13f, .12f, .035f), new Vector3(.2f, .19f, .29f), dark);
                    Part("Foot R", PrimitiveType.Cube, chassis, new Vector3(.13f, .12f, .035f), new Vector3(.2f, .19f, .29f), dark);
                    Part("Chest", PrimitiveType.Sphere, chassis, new Vector3(0, .46f, 0.165f), new Vector3(.13f, .13f, .055f), eye);
                    // Apply toggles this group with hasHat, so every body builder assigns antenna
                    // to some node.
                    antenna = new GameObject("Antenna").transform; antenna.SetParent(chassis, false);
                    Part("Stem", PrimitiveType.Cylinder, antenna, new Vector3(0, 1.19f, 0), new Vector3(.025f, .1f, .025f), dark);
                    Part("Tip", PrimitiveType.Sphere, antenna, new Vector3(0, 1.3f, 0), Vector3.one * .105f, eye);
                }
                // The light is parented to the chassis after the body is built, so it follows the
                // chassis's bob and tilt and shines along the chassis's forward axis.
                var flashlight = new GameObject("Flashlight"); 
                flashlight.transform.SetParent(chassis, false); 
                flashlight.transform.localPosition = new Vector3(0, .45f, .25f);
                lamp = flashlight.AddComponent<Light>(); 
                lamp.type = LightType.Spot; 
                lamp.range = 5.5f; 
                lamp.intensity = 1.1f; 
                lamp.shadows = LightShadows.None;
                Apply(CompanionCatalog.Colors[(int)kind], 1.0f, true, true, true);
            }
            catch 
            { 
                // Dispose skips a null cape and a null root, so it works on a partly built robot.
                Dispose(); 
                throw; 
            }
        }

        /// <summary>
        /// Places a stem and a glowing tip under a new node, which becomes the antenna field that
        /// Apply shows or hides.
        /// </summary>
        void Antenna(Transform parent, Vector3 position)
        {
            antenna = Node("Antenna", parent, position);
            Part("Antenna stem", PrimitiveType.Cylinder, antenna, new Vector3(0, .075f, 0), new Vector3(.025f, .075f, .025f), dark);
            Part("Antenna tip", PrimitiveType.Sphere, antenna, new Vector3(0, .16f, 0), Vector3.one * .08f, eye);
        }

        /// <summary>
        /// Unity's cylinder primitive is two units tall along Y, so a Y scale of half the length
        /// spans exactly from a to b. For example, a = (0,0,0) and b = (0,0,.4) give a Y scale of
        /// .2, a centre of (0,0,.2) and a 90° turn of the up axis onto +Z.
        /// </summary>
        Transform Rod(string name, Transform parent, Vector3 a, Vector3 b, float width, Material m)
        {
            var delta = b - a;
            var part = Part(name, PrimitiveType.Cylinder, parent, (a + b) * .5f, new Vector3(width, delta.magnitude * .5f, width), m);
            part.localRotation = Quaternion.FromToRotation(Vector3.up, delta.normalized); 
            return part;
        }

        /// <summary>
        /// A four-rotor hover drone: an orb body, a front optic, four arms ending in spinning
        /// rotors, a belly light and an antenna.
        /// </summary>
        void BuildDrone()
        {
            var arm = Paint(new Color(0.32f, 0.38f, 0.47f));
            Part("Armored orb", PrimitiveType.Sphere, chassis, new Vector3(0, .9f, 0), new Vector3(.57f, .4f, .55f), shell);
            Part("Sensor bezel", PrimitiveType.Sphere, chassis, new Vector3(0, .91f, .245f), new Vector3(.3f, .29f, .14f), dark);
            Part("Optic", PrimitiveType.Sphere, chassis, new Vector3(0, .91f, .305f), new Vector3(.19f, .19f, .07f), eye);
            // The rotors list is filled in the order (x,z) = (-,-), (-,+), (+,-), (+,+).
            // AnimateExtended spins even indices one way and odd indices the other.
            foreach (int row in new[] { -1, 1 })
            for (int side = -1; side <= 1; side += 2)
            {
                var tip = new Vector3(row * .43f, .91f, side * .34f);
                Rod("Rotor arm", chassis, new Vector3(row * .14f, .9f, side * .12f), tip, .075f, arm);
                Part("Rotor motor", PrimitiveType.Cylinder, chassis, tip, new Vector3(.19f, .055f, .19f), shell);
                // The propellers and hub are children of this node, which sits .075 above the
                // motor, so rotating the node spins them together.
                var rotor = Node("Rotor", chassis, tip + Vector3.up * .075f); 
                rotors.Add(rotor);
                Part("Propeller A", PrimitiveType.Cube, rotor, Vector3.zero, new Vector3(.31f, .025f, .067f), dark);
                Part("Propeller B", PrimitiveType.Cube, rotor, Vector3.zero, new Vector3(.067f, .025f, .31f), dark);
                Part("Rotor hub", PrimitiveType.Sphere, rotor, Vector3.zero, Vector3.one * .075f, eye);
            }
            Part("Belly beacon", PrimitiveType.Sphere, chassis, new Vector3(0, .7f, 0), new Vector3(.2f, .07f, .2f), eye);
            Antenna(chassis, new Vector3(0, 1.1f, -0.05f));
        }

        /// <summary>
        /// A four-legged pet with a torso capsule laid along Z by the 90° X turn, a head on a neck
        /// pivot, four swinging legs and a wagging tail.
        /// </summary>
        void BuildPet()
        {
            var fur = Paint(new Color(0.35f, 0.4f, 0.46f));
            Part("Torso", PrimitiveType.Capsule, chassis, new Vector3(0, .45f, -0.07f), new Vector3(.4f, .3f, .4f), shell)
                .localRotation = Quaternion.Euler(90, 0, 0);
            // The head, muzzle, eyes, ears and antenna all hang from this neck node, so the head
            // sway in AnimateExtended carries all of them.
            petHead = Node("Neck", chassis, new Vector3(0, .56f, .27f));
            Part("Head", PrimitiveType.Cube, petHead, new Vector3(0, .1f, .07f), new Vector3(.37f, .31f, .32f), shell);
            Part("Muzzle", PrimitiveType.Cube, petHead, new Vector3(0, .053f, .24f), new Vector3(.24f, .14f, .16f), dark);
            for (int side = -1; side <= 1; side += 2)
            {
                Part("Eye", PrimitiveType.Sphere, petHead, new Vector3(side * .105f, .14f, .226f), new Vector3(.08f, .09f, .045f), eye);
                Part("Ear", PrimitiveType.Capsule, petHead, new Vector3(side * .145f, .29f, .015f), new Vector3(.085f, .135f, .09f), fur)
                    .localRotation = Quaternion.Euler(0, 0, -side * 18);
                foreach (int front in new[] { -1, 1 })
                {
                    // A leg z of front * .23 - .07 puts front = -1 at -.30 (rear) and front = +1
                    // at .16. The list order is left rear, left front, right rear, right front, so
                    // indices 0 and 3 form a diagonal pair that AnimateExtended swings in phase, a
                    // trotting gait.
                    var leg = Node("Leg", chassis, new Vector3(side * .16f, .38f, front * .23f - .07f)); 
                    legs.Add(leg);
                    Part("Hip", PrimitiveType.Sphere, leg, Vector3.zero, Vector3.one * .125f, fur);
                    Rod("Upper leg", leg, Vector3.zero, new Vector3(side * .025f, -.17f, -.03f), .095f, shell);
                    Rod("Lower leg", leg, new Vector3(side * .025f, -.17f, -.03f), new Vector3(side * .025f, -.3f, .018f), .075f, fur);
                    Part("Paw", PrimitiveType.Cube, leg, new Vector3(side * .025f, -.315f, .04f), new Vector3(.14f, .09f, .16f), dark);
                }
            }
            // The rod runs up and back from the tail pivot to the light, so yawing the node sweeps
            // both sideways.
            tail = Node("Tail", chassis, new Vector3(0, .55f, -.4f));
            Rod("Tail arm", tail, Vector3.zero, new Vector3(0, .17f, -.22f), .07f, fur);
            Part("Tail light", PrimitiveType.Sphere, tail, new Vector3(0, .17f, -.22f), Vector3.one * .1f, eye);
            Antenna(petHead, new Vector3(0, .25f, -.04f));
        }

        /// <summary>
        /// Builds a closed, oval surface of revolution: 9 rings of 36 vertices, a top pole and a
        /// bottom centre. AnimateExtended later deforms its hem.
        /// </summary>
        void BuildGhost()
        {
            const int Segments = 36, Rings = 9;
            var points = new List<Vector3>();
            var triangles = new List<int>();
            for (int ring = 0; ring < Rings; ring++)
            {
                // The ring level runs from 0 to 1 and the height from .33 to 1.18. Below level .55
                // the radius widens from .34 to .4; above it the radius falls off elliptically to
                // a cap. Ring 8 has level 1, so the term inside the square root is floored at
                // .025, giving a radius of .4 × .158 ≈ .063. Ring 4 has level .5, giving about
                // .394.
                float level = ring / (float)(Rings - 1), y = Mathf.Lerp(.33f, 1.18f, level);
                float width = level < .55f ? Mathf.Lerp(.34f, .4f, level / .55f)
                    : .4f * Mathf.Sqrt(Mathf.Max(.025f, 1 - Mathf.Pow((level - .55f) / .45f, 2)));
                for (int segment = 0; segment < Segments; segment++)
                {
                    float angle = segment * Mathf.PI * 2 / Segments;
                    // The .82 factor flattens the cross-section front to back, making an oval.
                    points.Add(new Vector3(Mathf.Cos(angle) * width, y, Mathf.Sin(angle) * width * .82f));
                }
            }
            // Each quad between two rings becomes two triangles. front is the horizontal direction
            // from the axis to the quad, which Tri uses to make the faces point outward.
            for (int ring = 0; ring < Rings - 1; ring++)
            for (int segment = 0; segment < Segments; segment++)
            {
                // The modulo joins segment 35 to segment 0, which closes the seam.
                int a = ring * Segments + segment, b = ring * Segments + (segment + 1) % Segments;
                int c = a + Segments, d = b + Segments;
                var front = new Vector3(points[a].x + points[d].x, 0, points[a].z + points[d].z);
                Tri(triangles, points, a, b, c, front); 
                Tri(triangles, points, b, d, c, front);
            }
            // The top pole fans onto the last ring. The bottom centre at .39, above the first ring
            // at .33, closes the hem with faces that point downward.
            int top = points.Count; 
            points.Add(new Vector3(0, 1.2f, 0));
            for (int segment = 0; segment < Segments; segment++) 
                Tri(triangles, points, (Rings - 1) * Segments + segment, 
                    (Rings - 1) * Segments + (segment + 1) % Segments, top, Vector3.up);
            int bottom = points.Count; 
            points.Add(new Vector3(0, .39f, 0));
            for (int segment = 0; segment < Segments; segment++) 
                Tri(triangles, points, segment, (segment + 1) % Segments, bottom, Vector3.down);
            // ghostRest keeps the undeformed positions. AnimateExtended rebuilds ghostVertices
            // from it each frame, so offsets never build up over time. The pole vertices at
            // indices 324 and 325 are never moved.
            ghostRest = points.ToArray(); 
            ghostVertices = (Vector3[])ghostRest.Clone();
            ghostMesh = new Mesh { name = "Spectral curtain" }; 
            // MarkDynamic tells Unity the vertices will be rewritten often.
            ghostMesh.MarkDynamic(); 
            meshes.Add(ghostMesh);
            ghostMesh.vertices = ghostVertices; 
            ghostMesh.SetTriangles(triangles, 0); 
            ghostMesh.RecalculateNormals(); 
            ghostMesh.RecalculateBounds();
            // This local shadows the shell material field, so the renderer uses this.shell to
            // reach the material.
            var shell = Node("Spectral shell", chassis, Vector3.zero).gameObject;
            shell.AddComponent<MeshFilter>().sharedMesh = ghostMesh; 
            shell.AddComponent<MeshRenderer>().sharedMaterial = this.shell;
            Part("Mask", PrimitiveType.Sphere, chassis, new Vector3(0, .91f, .267f), new Vector3(.42f, .27f, .14f), dark);
            foreach (int side in new[] { -1, 1 }) 
                Part("Spectral eye", PrimitiveType.Sphere, chassis, new Vector3(side * .115f, .92f, .335f), new Vector3(.12f, .15f, .055f), eye);
            // For this body the antenna field is the halo group, so hasHat in Apply shows or hides
            // the halo.
            antenna = Node("Floating crown", chassis, Vector3.zero);
            Part("Halo jewel", PrimitiveType.Sphere, antenna, new Vector3(0, 1.31f, 0), new Vector3(.13f, .07f, .13f), eye);
            Part("Halo bar", PrimitiveType.Cylinder, antenna, new Vector3(0, 1.27f, 0), new Vector3(.23f, .016f, .23f), dark);
        }

        /// <summary>
        /// A spider with an abdomen, a carapace, four front optics and eight two-segment legs, each
        /// pivoting at its hip node.
        /// </summary>
        void BuildSpider()
        {
            var leg = Paint(new Color(0.3f, 0.35f, 0.42f));
            Part("Abdomen", PrimitiveType.Sphere, chassis, new Vector3(0, .43f, -.23f), new Vector3(.49f, .38f, .54f), shell);
            Part("Front carapace", PrimitiveType.Sphere, chassis, new Vector3(0, .36f, .18f), new Vector3(.38f, .27f, .4f), shell);
            Part("Sensor housing", PrimitiveType.Sphere, chassis, new Vector3(0, .39f, .35f), new Vector3(.33f, .17f, .12f), dark);
            foreach (int side in new[] { -1, 1 })
            for (int pair = 0; pair < 2; pair++)
                Part("Spider optic", PrimitiveType.Sphere, chassis, new Vector3(side * (.055f + pair * .075f), .4f, .415f), 
                    new Vector3(.065f, .075f, .035f), eye);
            // Legs are added with all left legs (indices 0–3) first, front to back, then all right
            // legs (4–7). AnimateExtended relies on this order to pick the side.
            foreach (int side in new[] { -1, 1 })
            for (int pair = 0; pair < 4; pair++)
            {
                float z = .27f - pair * .16f;
                var hip = Node($"Spider hip {side} {pair}", chassis, new Vector3(side * .16f, .35f, z)); 
                legs.Add(hip);
                // The reach spreads the feet: pair 0 reaches .0975 forward, pair 1 reaches .0325,
                // pair 2 reaches -.0325 and pair 3 reaches -.0975, so the front legs splay forward
                // and the rear legs splay back.
                float reach = (1.5f - pair) * .065f;
                var knee = new Vector3(side * .24f, .09f, reach);
                var foot = new Vector3(side * .43f, -.28f, reach * 2);
                Part("Hip joint", PrimitiveType.Sphere, hip, Vector3.zero, Vector3.one * .105f, leg);
                Rod("Upper leg", hip, Vector3.zero, knee, .075f, shell);
                Part("Knee", PrimitiveType.Sphere, hip, knee, Vector3.one * .1f, leg);
                Rod("Lower leg", hip, knee, foot, .06f, dark);
                Part("Foot", PrimitiveType.Sphere, hip, foot, new Vector3(.075f, .055f, .075f), eye);
            }
            Antenna(chassis, new Vector3(0, .6f, -.2f));
        }

        /// <summary>
        /// Animate calls this only for kinds other than PrivelixBot and MiniSemibot. The drone and
        /// ghost branches assign chassis.localPosition and so replace the bob and any strike lunge
        /// Animate set, but the strike tilt remains.
        /// </summary>
        void AnimateExtended(float t, bool moving)
        {
            switch (Kind)
            {
            case CompanionKind.GuardianDrone: 
                // The rotor angle is the absolute time multiplied by a rate in degrees per second,
                // with the sign alternating by index.
                chassis.localPosition = new Vector3(0, .065f * Mathf.Sin(t * 3.5f), 0); 
                for (int index = 0; index < rotors.Count; index++) 
                    rotors[index].localRotation = Quaternion.Euler(0, t * (moving ? 1250f : 760f) * (index % 2 == 0 ? 1 : -1), 0); 
                break;
            case CompanionKind.RoboticPet: 
                for (int index = 0; index < legs.Count; index++) 
                    legs[index].localRotation = Quaternion.Euler(Mathf.Sin(t * 10 + (index == 0 || index == 3 ? 0 : Mathf.PI)) * (moving ? 28 : 1.5f), 0, 0); 
                tail.localRotation = Quaternion.Euler(0, Mathf.Sin(t * (moving ? 9 : 5)) * 25, 0); 
                petHead.localRotation = Quaternion.Euler(0, Mathf.Sin(t * 2) * 5, 0); 
                break;
            case CompanionKind.GhostCompanion:
                chassis.localPosition = new Vector3(0, .09f * Mathf.Sin(t * 2.7f), 0);
                for (int ring = 0; ring < GhostRings; ring++) 
                for (int segment = 0; segment < GhostSegments; segment++) 
                { 
                    int index = ring * GhostSegments + segment; 
                    var point = ghostRest[index]; 
                    // The fold is 1 at ring 0, .25 at ring 4 and 0 at ring 8, so the hem ripples
                    // and trails the most while the top stays still.
                    float fold = Mathf.Pow(1 - ring / 8f, 2f); 
                    // segment × 6π / 36 fits three full sine waves around the hem. The vertical
                    // ripple peaks at .08, and the hem shifts back along z by .12 while moving or
                    // .025 when idle.
                    float wave = Mathf.Sin(segment * 6 * Mathf.PI / GhostSegments + t * (moving ? 7 : 3)); 
                    point.y += wave * .08f * fold; 
                    point.z -= fold * (moving ? .12f : .025f); 
                    ghostVertices[index] = point; 
                }
                // The vertices are reassigned because ghostVertices is changed in place, and
                // normals and bounds are recomputed to match the new shape.
                ghostMesh.vertices = ghostVertices; 
                ghostMesh.RecalculateNormals(); 
                ghostMesh.RecalculateBounds(); 
                break;
            case CompanionKind.SpiderBot:
                for (int index = 0; index < legs.Count; index++)
                { 
                    int side = index < 4 ? -1 : 1; 
                    // The phase term gives left legs 0, π, 0, π and right legs π, 0, π, 0, so
                    // neighbouring legs and opposite legs alternate. The yaw swings ±17° while
                    // moving, and only the positive half of the sine lifts a leg about Z, by up to
                    // 12°. side mirrors both angles.
                    float wave = t * 12 + (index % 2 + (index >= 4 ? 1 : 0)) % 2 * Mathf.PI; 
                    legs[index].localRotation = Quaternion.Euler(0, Mathf.Sin(wave) * (moving ? 17 : 1.2f) * side, 
                        Mathf.Max(0, Mathf.Sin(wave)) * (moving ? 12 : 1) * side); 
                } 
                break;
            }
        }

        internal CompanionKind Kind { get; private set; }
        readonly List<Transform> rotors = new List<Transform>();
        readonly List<Transform> legs = new List<Transform>();
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        
        /// <summary>
        /// These are assigned only by the matching body builder and stay null for other kinds. Only
        /// the matching animation branch reads them.
        /// </summary>
        Transform tail, petHead; 
        Mesh ghostMesh; 
        Vector3[] ghostVertices, ghostRest;
        const int GhostSegments = 36, GhostRings = 9;

        internal bool IsHeld;
        /// <summary>
        /// Dispose sets this to null, and Apply, SetCape and most of Animate return early when it
        /// is null.
        /// </summary>
        internal GameObject Root;
        
        /// <summary>
        /// upperJaw and lowerJaw exist only for PrivelixBot, and leftArm and rightArm only for the
        /// default body.
        /// </summary>
        Transform chassis, leftArm, rightArm, antenna, upperJaw, lowerJaw;
        /// <summary>Wearable cape mesh parented to the chassis. Lazily created on first use.</summary>
        BotCape cape;
        Material shell, dark, eye; 
        Light lamp; 
        /// <summary>
        /// Apply compares against this cached color and glow flag so that material colors are
        /// rewritten only when either one changes.
        /// </summary>
        Color lastColor; 
        bool lastGlow;
        /// <summary>
        /// These are absolute deadlines on the same clock as the t passed to Animate.
        /// </summary>
        float biteUntil, strikeUntil;

        /// <summary>
        /// Creates an empty transform, used as a pivot or grouping node for parts placed in its
        /// local space.
        /// </summary>
        Transform Node(string name, Transform parent, Vector3 position)
        {
            var node = new GameObject(name).transform;
            node.SetParent(parent, false);
            node.localPosition = position;
            return node;
        }

        /// <summary>
        /// Two hemispheres share one hinge pivot and rotate in opposite directions in Animate to
        /// open and close like a jaw. The sensors and antenna ride the upper half.
        /// </summary>
        void BuildPrivelixBot()
        {
            var green = Paint(new Color(0.1f, 0.4f, 0.54f));
            var steel = Paint(new Color(0.3f, 0.36f, 0.42f));
            var pod   = Paint(new Color(0.08f, 0.11f, 0.16f));

            // Hemisphere offsets its mesh by (0,0,.2), so each half's centre lands at (0,.65,0) in
            // chassis space. The hinge axis through the pivot therefore runs .2 behind the centre.
            var pivot = new Vector3(0, .65f, -.2f);
            upperJaw = Node("Upper jaw pivot", chassis, pivot);
            lowerJaw = Node("Lower jaw pivot", chassis, pivot);
            Hemisphere("Upper rounded shell", upperJaw, true, shell, dark);
            Hemisphere("Lower rounded shell", lowerJaw, false, shell, dark);
            Part("Sensor housing L", PrimitiveType.Sphere, upperJaw, new Vector3(-.15f,.18f,.55f), new Vector3(.16f,.19f,.13f), dark);
            Part("Sensor housing R", PrimitiveType.Sphere, upperJaw, new Vector3(.15f,.18f,.55f), new Vector3(.16f,.19f,.13f), dark);
            Part("Sensor L", PrimitiveType.Sphere, upperJaw, new Vector3(-.15f,.18f,.61f), new Vector3(.1f,.12f,.07f), eye);
            Part("Sensor R", PrimitiveType.Sphere, upperJaw, new Vector3(.15f,.18f,.61f), new Vector3(.1f,.12f,.07f), eye);
            foreach (int side in new[] { -1, 1 })
            {
                // A cylinder primitive stands along Y, so the 90° Z turn lays each hinge and hub
                // along X at the sides.
                Part("Hinge " + side, PrimitiveType.Cylinder, chassis, new Vector3(side*.41f,.65f,-.13f), new Vector3(.27f,.065f,.27f), steel)
                    .localRotation = Quaternion.Euler(0,0,90);
                Part("Hub " + side, PrimitiveType.Cylinder, chassis, new Vector3(side*.48f,.65f,-.13f), new Vector3(.16f,.03f,.16f), green)
                    .localRotation = Quaternion.Euler(0,0,90);
                Part("Hover pod " + side, PrimitiveType.Capsule, chassis, new Vector3(side*.24f,.13f,-.04f), new Vector3(.2f,.12f,.25f), pod);
                Part("Pod LED " + side, PrimitiveType.Sphere, chassis, new Vector3(side*.24f,.065f,.07f), new Vector3(.1f,.045f,.1f), eye);
            }
            antenna = Node("Antenna", upperJaw, new Vector3(0, 0, .2f));
            Part("Stem", PrimitiveType.Cylinder, antenna, new Vector3(0, .52f, 0), new Vector3(.028f, .09f, .028f), steel);
            Part("Tip", PrimitiveType.Sphere, antenna, new Vector3(0, .63f, 0), Vector3.one * .1f, eye);
        }

        /// <summary>
        /// Builds a half-sphere of radius .45 as one mesh with two submeshes: the curved skin drawn
        /// with outside, and a flat disc across the open equator drawn with inside, so an opened
        /// jaw shows a solid face. Rings 0–11 run from the equator up to 82.5°, with 40 vertices
        /// each, and a separate pole closes the top.
        /// </summary>
        void Hemisphere(string name, Transform parent, bool top, Material outside, Material inside)
        {
            var points = new List<Vector3>(); 
            var normals = new List<Vector3>(); 
            var outer = new List<int>(); 
            var cap = new List<int>(); 
            var center = new Vector3(0, 0, .2f); 
            const float radius = .45f;
            for (int ring = 0; ring <= 11; ring++)
            { 
                // The latitude is ring × (π/2) / 12, so ring 11 is at 82.5° and the pole vertex
                // added after the loop covers the last 7.5°.
                float latitude = Mathf.PI / 2 * ring / 12; 
                for (int segment = 0; segment < 40; segment++)
                { 
                    float angle = Mathf.PI * 2 * segment / 40; 
                    Vector3 normal = new Vector3(Mathf.Cos(latitude) * Mathf.Cos(angle), 
                        (top ? 1 : -1) * Mathf.Sin(latitude), Mathf.Cos(latitude) * Mathf.Sin(angle)); 
                    normals.Add(normal);
                    points.Add(center + normal * radius); 
                } 
            }
            // The skin vertices take indices 0–479 and the pole takes index 480.
            int pole = points.Count; 
            points.Add(center + (top ? Vector3.up : Vector3.down) * radius); 
            normals.Add(top ? Vector3.up : Vector3.down);
            for (int ring = 0; ring < 11; ring++) 
                for (int segment = 0; segment < 40; segment++)
                { 
                    int a = ring * 40 + segment, b = ring * 40 + (segment + 1) % 40, c = (ring + 1) * 40 + segment, 
                        d = (ring + 1) * 40 + (segment + 1) % 40; 
                    // The sum of the vertex normals approximates the outward direction of the face
                    // for Tri.
                    Tri(outer, points, a, b, c, normals[a] + normals[b] + normals[c]); 
                    Tri(outer, points, b, d, c, normals[b] + normals[d] + normals[c]); 
                }
            for (int segment = 0; segment < 40; segment++) 
            { 
                int first = 11 * 40 + segment, second = 11 * 40 + (segment + 1) % 40; 
                Tri(outer, points, first, second, pole, normals[first] + normals[second] + normals[pole]); 
            }
            // The disc faces into the sphere, toward the open side: down for the top half and up
            // for the bottom half.
            Vector3 inwardCap = top ? Vector3.down : Vector3.up; 
            int capRings = points.Count; 
            // The equator vertices are copied rather than reused because the disc needs a flat
            // normal at the same positions where the skin has a sideways one.
            for (int segment = 0; segment < 40; segment++) 
            { 
                points.Add(points[segment]); 
                normals.Add(inwardCap); 
            } 
            int capCenter = points.Count; 
            points.Add(center); 
            normals.Add(inwardCap); 
            for (int segment = 0; segment < 40; segment++) 
                Tri(cap, points, capCenter, capRings + segment, capRings + (segment + 1) % 40, inwardCap);
            var mesh = new Mesh { name = name }; 
            meshes.Add(mesh); 
            // The normals computed from the sphere are kept as they are; only the bounds are
            // recomputed.
            mesh.SetVertices(points); 
            mesh.SetNormals(normals); 
            // The two submeshes line up with the two materials given to the renderer below.
            mesh.subMeshCount = 2; 
            mesh.SetTriangles(outer, 0); 
            mesh.SetTriangles(cap, 1); 
            mesh.RecalculateBounds();
            var container = Node(name, parent, Vector3.zero).gameObject; 
            container.AddComponent<MeshFilter>().sharedMesh = mesh;
            container.AddComponent<MeshRenderer>().sharedMaterials = new[] { outside, inside };
        }

        /// <summary>
        /// Appends one triangle. It keeps b before c when the cross product of (b − a) and (c − a)
        /// has a non-negative dot product with outward, and otherwise swaps them, so the face
        /// normal points the way the caller wants.
        /// </summary>
        static void Tri(List<int> dst, List<Vector3> v, int a, int b, int c, Vector3 outward)
        {
            dst.Add(a); 
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) >= 0) 
            { 
                dst.Add(b); 
                dst.Add(c); 
            }
            else 
            { 
                dst.Add(c); 
                dst.Add(b); 
            }
        }

        Material Paint(Color color)
        {
            // Tries these shaders in order and takes the first one that is found and supported.
            // The lookup runs again for each new material.
            var supported = new[] { "Universal Render Pipeline/Lit", "Standard", "Unlit/Color", "Sprites/Default" }
                .Select(Shader.Find).FirstOrDefault(s => s != null && s.isSupported);
            // When this is thrown from the constructor, the constructor's catch cleans up and
            // rethrows it.
            if (supported == null) throw new InvalidOperationException("No compatible Unity shader found");
            var created = new Material(supported) { color = color }; 
            // Every material is recorded here so that Dispose can destroy it, including the cape
            // material created by SetCape.
            materials.Add(created); 
            return created;
        }

        // The body intentionally remains a conventional simple GameObject tree.
        Transform Part(string name, PrimitiveType shape, Transform parent, Vector3 pos, Vector3 scale, Material mat)
        {
            var part = GameObject.CreatePrimitive(shape); part.name = name; part.transform.SetParent(parent, false);
            part.transform.localPosition = pos; part.transform.localScale = scale;
            // Destroy takes effect only at the end of the frame, so the collider is disabled first
            // to keep it out of physics until then.
            var collider = part.GetComponent<Collider>(); if (collider != null) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            part.GetComponent<Renderer>().sharedMaterial = mat;
            return part.transform;
        }

        /// <summary>
        /// Can be called again at any time to restyle the robot.
        /// </summary>
        internal void Apply(Color color, float size, bool flashlight, bool glow, bool hasHat)
        {
            if (Root == null) return;
            // The size is clamped before scaling. For example, 2 becomes 1.4 and .3 becomes .6.
            Root.transform.localScale = Vector3.one * Mathf.Clamp(size, .6f, 1.4f);
            if (color != lastColor || glow != lastGlow)
            {
                shell.color = color;
                // With glow on, the eyes are the color blended 55% toward white; with glow off
                // they are a fixed dim grey.
                eye.color = glow ? Color.Lerp(color, Color.white, .55f) : new Color(.22f, .28f, .33f);
                // Emission is set only on shaders that have this property; other shaders show just
                // the base color.
                if (eye.HasProperty("_EmissionColor"))
                {
                    if (glow) eye.EnableKeyword("_EMISSION"); 
                    else eye.DisableKeyword("_EMISSION");
                    eye.SetColor("_EmissionColor", glow ? color * 2.4f : Color.black);
                }
                lastColor = color; 
                lastGlow = glow;
            }
            lamp.enabled = flashlight; 
            // The lamp color is recomputed on every call, at 72% of the way from the color toward
            // white.
            lamp.color = Color.Lerp(color, Color.white, .72f); 
            antenna.gameObject.SetActive(hasHat);
        }

        /// <summary>Attach (lazily) or toggle the wearable cape.</summary>
        internal void SetCape(bool enabled, Color color)
        {
            if (Root == null) return;
            // The cape stays null until it is first enabled, so disabling it before then does
            // nothing. Its material comes from Paint, so Dispose destroys it.
            if (enabled && cape == null) cape = new BotCape(chassis, Kind, Paint(color));
            if (cape != null) cape.Set(enabled, color);
        }

        /// <summary>
        /// Opens a .4-second window in which Animate snaps the jaws wide open.
        /// </summary>
        internal void Bite(float now) => biteUntil = now + 0.4f;
        /// <summary>Short strike/pounce reaction; Zaldaren's Bot also snaps its jaw open.</summary>
        internal void Strike(float now)
        {
            // The .32 matches the divisor in Animate's strike phase. For PrivelixBot the strike
            // appears only as a bite, because Animate skips the tilt for that kind.
            strikeUntil = now + .32f;
            if (Kind == CompanionKind.PrivelixBot) Bite(now);
        }

        /// <summary>Time-driven dance pose.</summary>
        internal void Dance(float t)
        {
            if (chassis != null)
            {
                // The chassis yaws ±40° and rolls ±16°, and its height bounces between .14 and
                // .32. Animate resets this rotation at its start, so a dance pose lasts only until
                // Animate runs.
                chassis.localRotation = Quaternion.Euler(0, Mathf.Sin(t * 5) * 40, Mathf.Sin(t * 7) * 16);
                chassis.localPosition = new Vector3(0, .14f + Mathf.Abs(Mathf.Sin(t * 7)) * .18f, 0);
            }
        }

        // Cheap local bobbing of the chassis.
        internal void Animate(float t, bool moving)
        {
            if (chassis != null) chassis.localRotation = Quaternion.identity;
            if (Root == null) return;
            // While moving the chassis bobs at 9 rad/s by ±.045; when idle it bobs at 3 rad/s by
            // ±.018.
            chassis.localPosition = new Vector3(0, Mathf.Sin(t * (moving ? 9f : 3f)) * (moving ? .045f : .018f), 0);
            if (t < strikeUntil && Kind != CompanionKind.PrivelixBot)
            {
                // The remaining fraction r goes from 1 to 0 over .32 seconds, and sin(rπ) rises
                // and then falls. At r = .5 the chassis tilts a full 15° and lunges .14 forward.
                float phase = Mathf.Sin(Mathf.Clamp01((strikeUntil - t) / .32f) * Mathf.PI);
                chassis.localRotation = Quaternion.Euler(15 * phase, 0, 0);
                chassis.localPosition += Vector3.forward * .14f * phase;
            }
            // The cape animates for every kind, before the kind-specific branches return.
            if (cape != null) cape.Animate(t, moving);
            if (Kind == CompanionKind.PrivelixBot)
            {
                // Both jaws hinge around the shared pivot.
                float bite = t < biteUntil ? 25f + 23f * Mathf.Sin(t * 25) : moving ? 7 + 19f * (.5f + .5f * Mathf.Sin(t * 12)) : 4 + 3 * (.5f + .5f * Mathf.Sin(t * 3));
                // The two opposite signs lift the front of the upper half and lower the front of
                // the lower half, which opens the jaw at the front.
                upperJaw.localRotation = Quaternion.Euler(-bite, 0, 0); 
                lowerJaw.localRotation = Quaternion.Euler(bite, 0, 0);
                return;
            }
            if (Kind == CompanionKind.MiniSemibot) 
            {
                // The arms swing in opposite phase, by ±25° while moving or ±3° when idle. During
                // a strike the right arm is held at -75°.
                leftArm.localRotation = Quaternion.Euler(Mathf.Sin(t * 8) * (moving ? 25 : 3), 0, -8);
                rightArm.localRotation = Quaternion.Euler(t < strikeUntil ? -75f : -Mathf.Sin(t * 8) * (moving ? 25 : 3), 0, 8);
            }
            else AnimateExtended(t, moving);
        }

        internal void Dispose()
        {
            // The cape is disposed first so that it can release what it owns before the chassis it
            // hangs from is destroyed.
            if (cape != null) { cape.Dispose(); cape = null; }
            if (Root != null) UnityEngine.Object.Destroy(Root); 
            // Destroying the root does not free materials and meshes created with new, so they are
            // destroyed here one by one.
            foreach (var material in materials) if (material != null) UnityEngine.Object.Destroy(material); 
            materials.Clear();
            foreach (var mesh in meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh); 
            meshes.Clear(); 
            // Once Root is null, later Apply, SetCape and Animate calls return early, and a second
            // Dispose finds nothing left to destroy.
            Root = null;
        }
    }
}
