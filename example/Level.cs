/*
 * Level.Build builds the test scene anew: it calls Host.ClearScene, lays out colliders for floor
 * and wall, puts the managers on one object, builds V1's hierarchy and the HUD, spawns enemies
 * from the database and adds a shop. The database of enemy prefabs and the sound clips live in
 * static fields, so they are made on the first Build and reused by every later one. Prefabs and
 * other templates go through Host.MakeAsset, while scene objects are plain GameObjects. Spawn
 * instantiates a database prefab by type and is public, so other code can add enemies after Build.
 * Driver calls Build again whenever the current scene changes during a frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The game's level, built from the stand-ins: floor and wall, V1 with its camera, guns, fist
    /// and HUD, the level's managers, the enemy database with its prefabs, three live enemies and a
    /// shop. Host content, kept small.
    /// </summary>
    public static class Level
    {
        /// <summary>
        /// Layer numbers put on objects here: floor and wall get 8, enemy hitboxes 10, weapon
        /// models 13 and the shop's enemy preview wrapper 20.
        /// </summary>
        public const int Environment = 8, EnemyLayer = 10, WeaponLayer = 13, PreviewLayer = 20;

        /// <summary>
        /// Starts null and stays null until Database is first read.
        /// </summary>
        private static SpawnableObjectsDatabase database;

        /// <summary>
        /// Builds the database on first access, then returns the same instance, so rebuilding the
        /// level reuses its entries and prefabs rather than making new ones.
        /// </summary>
        public static SpawnableObjectsDatabase Database => database ??= BuildDatabase();

        // The game's loaded sounds that the plugin plays by name: silent, made once like the database.
        private static AudioClip[] sounds;

        /// <summary>Loads the level anew: the old scene goes, the plugin's persistent object stays.</summary>
        public static void Build()
        {
            // Runs before anything is created below, so every object made afterwards belongs to
            // the new level.
            Host.ClearScene();
            // Reading the property forces the database to be built on the first Build, ahead of
            // the spawns below; later calls only read the cached value.
            _ = Database;
            // Each clip is 4410 samples at 44100 Hz in one channel, so it lasts 0.1 s; the ??=
            // keeps the first array across rebuilds.
            sounds ??= System.Array.ConvertAll(new[] { "QuickTwirl", "CSFX-2_Mechanics_45" },
                name => AudioClip.Create(name, 4410, 1, 44100, false));
            // A 1-unit-thick floor centred at y -0.5, so its top face lies at y 0, where the
            // player and the enemies stand.
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            // The wall is 10 high, centred at y 5 so it spans y 0 to 10, and its near face is at z
            // 30 (30.5 minus half of its 1-unit depth).
            Box("Wall", new Vector3(0f, 5f, 30.5f), new Vector3(200f, 10f, 1f));

            // All manager components share this one object.
            var managers = new GameObject("Managers");
            Add<EnemyTracker>(managers);
            Add<InputManager>(managers);
            Add<OptionsManager>(managers);
            Add<StatsManager>(managers);
            Add<GameStateManager>(managers);
            // The spawner arm is built from its own asset here, with an Animator, rather than
            // taken from the scene.
            Add<CheatsController>(managers).spawnerArm = SpawnerArm();
            BuildPlayer();
            BuildHud();

            // The three enemies stand between the player at the origin and the wall at z 30, at 10
            // to 14 units ahead.
            Spawn(EnemyType.Filth, new Vector3(0f, 0f, 10f));
            Spawn(EnemyType.Filth, new Vector3(4f, 0f, 14f));
            Spawn(EnemyType.Stray, new Vector3(-4f, 0f, 12f));
            // The shop is 20 units behind the player's start position.
            BuildShop(new Vector3(0f, 0f, -20f));
        }

        /// <summary>
        /// Returns a new instance of the first database entry whose enemyType matches, with no
        /// rotation; a type that has no entry (only Filth, MinosPrime, Guttertank and Stray have
        /// one) gives null.
        /// </summary>
        public static GameObject Spawn(EnemyType type, Vector3 at)
        {
            foreach (SpawnableObject so in Database.enemies)
                if (so.enemyType == type) return Object.Instantiate(so.gameObject, at, Quaternion.identity);
            return null;
        }

        private static T Add<T>(GameObject go) where T : Component => go.AddComponent<T>();

        /// <summary>
        /// Parents with worldPositionStays false, so `local` is an offset from the parent; the
        /// components are added in the order given.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector3 local, params System.Type[] types)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            foreach (System.Type t in types) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// A collider only, with no mesh or renderer, so the geometry collides but is not drawn.
        /// </summary>
        private static void Box(string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name) { layer = Environment };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        private static void BuildPlayer()
        {
            // Tagged "Player", as the scene's player object.
            var v1 = new GameObject("Player") { tag = "Player" };
            var rb = Add<Rigidbody>(v1);
            var col = Add<CapsuleCollider>(v1);
            // A default capsule is 2 high, so raising its centre by 1 makes it span y 0 to 2 above
            // the player's origin.
            col.center = new Vector3(0f, 1f, 0f);
            var nm = v1.AddComponent<NewMovement>();
            nm.rb = rb;
            nm.playerCollider = col;
            // The ground check sits at the player's origin, at the feet.
            nm.gc = Child(v1, "GroundCheck", Vector3.zero, typeof(GroundCheck)).GetComponent<GroundCheck>();
            // Set by hand so the player counts as grounded from the first frame.
            nm.gc.onGround = true;
            Add<HookArm>(v1);

            // Eye height of 1.6 above the feet; the guns and the fist hang under this camera.
            var eye = Child(v1, "Main Camera", new Vector3(0f, 1.6f, 0f), typeof(Camera));
            eye.tag = "MainCamera";
            var cc = Add<CameraController>(eye);
            cc.cam = eye.GetComponent<Camera>();
            var hud = Child(eye, "HUD Camera", Vector3.zero, typeof(Camera));
            // The hudCamera field is set by name through Harmony's Traverse, which reaches fields
            // whatever their access.
            Traverse.Create(cc).Field("hudCamera").SetValue(hud.GetComponent<Camera>());

            var guns = Child(eye, "Guns", Vector3.zero, typeof(AudioSource));
            var gc = Add<GunControl>(guns);
            // Six weapons, one per slot: each gets its own single-item list in gc.slots.
            string[] names = { "Revolver", "Shotgun", "Nailgun", "Railcannon", "Rocket Launcher", "Sawblade" };
            foreach (string n in names)
            {
                // Each weapon sits 0.3 right, 0.3 down and 0.6 forward of the camera, on the
                // weapon layer.
                var weapon = Child(guns, n, new Vector3(0.3f, -0.3f, 0.6f), typeof(MeshFilter), typeof(MeshRenderer));
                weapon.layer = WeaponLayer;
                weapon.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("ULTRAKILL/Master"));
                var icon = Add<WeaponIcon>(weapon);
                icon.weaponDescriptor = ScriptableObject.CreateInstance<WeaponDescriptor>();
                // The name is shown upper-cased, e.g. "Rocket Launcher" becomes "ROCKET LAUNCHER".
                icon.weaponDescriptor.weaponName = n.ToUpperInvariant();
                icon.weaponDescriptor.icon = Icon(Color.white);
                // Every weapon starts inactive; which one is shown is left to GunControl.
                weapon.SetActive(false);
                gc.slots.Add(new List<GameObject> { weapon });
            }

            var fist = Child(eye, "Punch", Vector3.zero);
            var fc = Add<FistControl>(fist);
            // The Feedbacker arm is built under the Punch object and becomes the fist's current
            // arm.
            fc.currentArm = Arm("Feedbacker", fist.transform);
            fc.currentArm.AddComponent<Animator>();
            // Called only after all six slots are filled.
            gc.SwitchWeapon(1);
        }

        private static void BuildHud()
        {
            // The HUD canvas carries the HudController, the weapon picture, the message receiver
            // and the style meter.
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var hc = Add<HudController>(canvas);
            hc.gunCanvas = Child(canvas, "GunCanvas", Vector3.zero);
            var picture = new GameObject("WeaponHUD", typeof(RectTransform), typeof(Image));
            picture.transform.SetParent(hc.gunCanvas.transform, false);
            // The Border child is parented before WeaponHUD is added, and UpdateImage is called on
            // the very next line.
            new GameObject("Border", typeof(RectTransform), typeof(Image)).transform.SetParent(picture.transform, false);
            Add<WeaponHUD>(picture).UpdateImage();
            Add<HudMessageReceiver>(canvas);
            var style = Child(canvas, "StyleHUD", Vector3.zero, typeof(StyleHUD));
            var text = Child(style, "Rank", Vector3.zero, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            // Only the font asset's name is set; no glyph data is given.
            text.font = new TMP_FontAsset { name = "VCR OSD Mono" };
            text.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
        }

        private static Sprite Icon(Color c)
        {
            var tex = new Texture2D(8, 8);
            // Walks the 64 pixels row by row: i = 9 gives x 1, y 1 and i = 63 gives x 7, y 7.
            for (int i = 0; i < 64; i++) tex.SetPixel(i % 8, i / 8, c);
            // The sprite covers the whole 8×8 texture, with its pivot at the centre.
            return Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        }

        // A skinned arm: a tube from the Forearm bone to past the Hand bone, with its bind poses.
        private static GameObject Arm(string name, Transform parent)
        {
            var arm = new GameObject(name);
            // A null parent leaves the arm at the scene root, as SpawnerArm does.
            if (parent) arm.transform.SetParent(parent, false);
            var forearm = Child(arm, "Forearm", Vector3.zero).transform;
            var hand = Child(forearm.gameObject, "Hand", new Vector3(0f, 0f, 0.3f)).transform;
            var verts = new List<Vector3>();
            // Nine rings of eight vertices make 72 in all, on a 0.04 radius; the rings are 0.045
            // apart, so the tube runs from z 0 to 0.36, against the Hand bone at 0.3.
            for (int ring = 0; ring <= 8; ring++)
                for (int k = 0; k < 8; k++)
                    verts.Add(new Vector3(Mathf.Cos(k * Mathf.PI / 4f) * 0.04f, Mathf.Sin(k * Mathf.PI / 4f) * 0.04f, ring * 0.045f));
            var mesh = new Mesh { name = name, vertices = verts.ToArray() };
            // One bind pose per bone, in the same order as smr.bones: identity for the Forearm at
            // the origin, and a -0.3 shift in z that undoes the Hand's 0.3 offset.
            mesh.bindposes = new[]
            {
                Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one),
                Matrix4x4.TRS(new Vector3(0f, 0f, -0.3f), Quaternion.identity, Vector3.one),
            };
            // Bounds must be recomputed after the vertices are set, or the renderer keeps empty
            // bounds.
            mesh.RecalculateBounds();
            var smr = Child(arm, "Skin", Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = new[] { forearm, hand };
            smr.rootBone = forearm;
            smr.sharedMaterial = new Material(Shader.Find("ULTRAKILL/Master"));
            return arm;
        }

        private static GameObject SpawnerArm()
        {
            // Made as an asset with no parent, and handed to CheatsController rather than placed
            // under the player.
            var arm = Host.MakeAsset(Arm("SpawnerArm", null));
            var anim = Add<Animator>(arm);
            // The controller has one Idle clip and the five bools listed, plus RunSpeed and
            // StartFalling from Controller.
            anim.runtimeAnimatorController = Controller("SpawnerArm", new[] { Clip("Idle", 1f) },
                "Manipulating", "Holding", "SemiHolding", "Point", "Pinched");
            return arm;
        }

        /// <summary>
        /// Each (time, fn, arg) tuple becomes an event that calls fn with arg at that time; for
        /// example, Filth's 0.8 s Swing fires DamageStart at 0.3, DamageEnd at 0.5 and StopAction
        /// at 0.75.
        /// </summary>
        public static AnimationClip Clip(string name, float length, params (float time, string fn, int arg)[] events)
        {
            var clip = new AnimationClip { name = name, length = length };
            foreach (var (time, fn, arg) in events)
                clip.AddEvent(new AnimationEvent { time = time, functionName = fn, intParameter = arg });
            return clip;
        }

        private static RuntimeAnimatorController Controller(string name, AnimationClip[] clips, params string[] bools)
        {
            // The parameters come in this order: the given bools, then RunSpeed as a float
            // defaulting to 1, then StartFalling as a trigger.
            var ps = new List<AnimatorControllerParameter>();
            foreach (string b in bools) ps.Add(new AnimatorControllerParameter { name = b, type = AnimatorControllerParameterType.Bool });
            ps.Add(new AnimatorControllerParameter { name = "RunSpeed", type = AnimatorControllerParameterType.Float, defaultFloat = 1f });
            ps.Add(new AnimatorControllerParameter { name = "StartFalling", type = AnimatorControllerParameterType.Trigger });
            return new RuntimeAnimatorController { name = name, animationClips = clips, parameters = ps.ToArray() };
        }

        private static SpawnableObjectsDatabase BuildDatabase()
        {
            var db = ScriptableObject.CreateInstance<SpawnableObjectsDatabase>();
            // Four entries, one per type; Spawn takes the first match, so this order matters only
            // if a type were listed twice.
            db.enemies = new[]
            {
                Entry(EnemyType.Filth, "Filth", "Lesser demon", 5f, new Color(0.6f, 0.2f, 0.1f), Filth()),
                Entry(EnemyType.MinosPrime, "Minos Prime", "Prime soul", 150f, new Color(0.9f, 0.8f, 0.5f), Minos()),
                Entry(EnemyType.Guttertank, "Guttertank", "Greater machine", 35f, new Color(0.4f, 0.4f, 0.45f), Guttertank()),
                Entry(EnemyType.Stray, "Stray", "Lesser husk", 2f, new Color(0.5f, 0.5f, 0.3f), Enemy("Stray", EnemyType.Stray, 2f, 2f,
                    new[] { Clip("Idle", 1f) }, ("Head", null, new Vector3(0f, 1.8f, 0f)))),
            };
            return db;
        }

        private static SpawnableObject Entry(EnemyType type, string name, string kind, float health, Color color, GameObject prefab)
        {
            var so = ScriptableObject.CreateInstance<SpawnableObject>();
            so.name = name;
            so.enemyType = type;
            so.gameObject = prefab;
            so.objectName = name;
            so.type = kind;
            // The description is built from name and health: the Minos Prime entry reads "The
            // minos prime, health 150."
            so.description = $"The {name.ToLowerInvariant()}, health {health}.";
            so.backgroundColor = color;
            // The grid icon is a solid sprite of the entry's background colour.
            so.gridIcon = Icon(color);
            // The preview is an empty mesh object made as an asset, one per entry.
            so.preview = Host.MakeAsset(new GameObject(name + " Preview", typeof(MeshFilter), typeof(MeshRenderer)));
            so.menuOffset = new Vector3(0f, -1f, 0f);
            so.menuScale = Vector3.one * 0.5f;
            return so;
        }

        /// <summary>
        /// An enemy prefab: identifier and machine with its health, body, agent, collider, a hit
        /// collider on the enemy layer, a head as weak point, and a model whose bones are named as
        /// given (name, parent, offset from the parent).
        /// </summary>
        private static GameObject Enemy(string name, EnemyType type, float health, float height, AnimationClip[] clips,
            params (string name, string parent, Vector3 at)[] bones)
        {
            // The prefab root is an asset; Spawn instantiates copies of it.
            var go = Host.MakeAsset(new GameObject(name));
            var eid = Add<EnemyIdentifier>(go);
            eid.enemyType = type;
            eid.health = health;
            var machine = Add<Enemy>(go);
            // The same health is given to both the identifier and the machine.
            machine.health = health;
            // Gravity is off on the body.
            Add<Rigidbody>(go).useGravity = false;
            Add<NavMeshAgent>(go).speed = 8f;
            var body = Add<BoxCollider>(go);
            // For height 2 the centre is at 1 and the box is 1×2×1, spanning y 0 to 2.
            body.center = new Vector3(0f, height / 2f, 0f);
            body.size = new Vector3(1f, height, 1f);
            // The hitbox copies the body's centre and size but is a trigger on the enemy layer,
            // and it points back to this identifier.
            var hit = Child(go, "Hitbox", body.center, typeof(BoxCollider), typeof(EnemyIdentifierIdentifier));
            hit.layer = EnemyLayer;
            hit.GetComponent<BoxCollider>().size = body.size;
            hit.GetComponent<BoxCollider>().isTrigger = true;
            hit.GetComponent<EnemyIdentifierIdentifier>().eid = eid;

            var anim = Add<Animator>(go);
            anim.runtimeAnimatorController = Controller(name, clips, "Running", "Walking", "Falling");
            machine.anim = anim;
            var model = Child(go, "Model", Vector3.zero);
            var made = new Dictionary<string, Transform>();
            foreach (var (bone, parent, at) in bones)
                made[bone] = Child(parent != null ? made[parent].gameObject : model, bone, at).transform;
            var smr = Child(model, name + "Mesh", Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            smr.bones = new List<Transform>(made.Values).ToArray();
            // The mesh has three points: the base, the top at `height` and one side point halfway
            // up.
            smr.sharedMesh = new Mesh { name = name, vertices = new[] { Vector3.zero, new Vector3(0f, height, 0f), new Vector3(0.5f, height / 2f, 0.5f) } };
            smr.sharedMesh.RecalculateBounds();
            // Each bone list must contain "Head", or this lookup throws; all four prefabs here
            // supply one.
            eid.weakPoint = made["Head"].gameObject;
            machine.chest = model;
            return go;
        }

        private static GameObject Filth()
        {
            // The Filth prefab's root is named "Zombie", and its single Head bone sits at 1.8.
            var go = Enemy("Zombie", EnemyType.Filth, 5f, 2f, new[]
            {
                Clip("Idle", 1f),
                Clip("Swing", 0.8f, (0.3f, "DamageStart", 0), (0.5f, "DamageEnd", 0), (0.75f, "StopAction", 0)),
                Clip("JumpStart", 0.4f, (0.2f, "JumpStart", 0)),
            }, ("Head", null, new Vector3(0f, 1.8f, 0f)));
            var zm = Add<ZombieMelee>(go);
            // modelTransform is set by name through Traverse, to the Model child that Enemy made.
            Traverse.Create(zm).Field("modelTransform").SetValue(go.transform.Find("Model"));
            zm.swingSound = Host.MakeAsset(new GameObject("SwingSound", typeof(AudioSource)));
            // The swing trigger is 1 up and 1 ahead of the root, and its box starts disabled.
            var swing = Child(go, "SwingCheck", new Vector3(0f, 1f, 1f), typeof(BoxCollider), typeof(SwingCheck2));
            var box = swing.GetComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1.5f, 2f, 2f);
            box.enabled = false;
            zm.swingCheck = swing.GetComponent<SwingCheck2>();
            // An alternate mesh that stays switched off.
            Child(go.transform.Find("Model").gameObject, "ZombieAltMesh", Vector3.zero, typeof(MeshRenderer))
                .GetComponent<MeshRenderer>().enabled = false;
            return go;
        }

        private static GameObject Minos()
        {
            // Bones given here are offsets from their parent: Head sits 1.4 above Spine01, so it
            // is 3.6 above Model.
            var go = Enemy("MinosPrime", EnemyType.MinosPrime, 150f, 4f, new[]
            {
                Clip("Idle", 1f),
                Clip("Combo", 0.8f, (0.2f, "SnakeSwingStart", 0), (0.45f, "SnakeSwingStart", 1), (0.75f, "StopAction", 0)),
                Clip("Boxing", 0.6f, (0.15f, "SnakeSwingStart", 0), (0.35f, "SnakeSwingStart", 1), (0.55f, "StopAction", 0)),
                Clip("Dropkick", 0.5f, (0.45f, "StopAction", 0)),
                Clip("ProjectilePunch", 0.6f, (0.1f, "ProjectileCharge", 0), (0.4f, "ProjectileShoot", 0), (0.55f, "StopAction", 0)),
                Clip("Jump", 0.5f),
                Clip("Uppercut", 0.6f, (0.2f, "UppercutActivate", 0), (0.55f, "StopAction", 0)),
                Clip("RiderKick", 0.6f, (0.3f, "RiderKickActivate", 0), (0.55f, "StopAction", 0)),
                Clip("DropAttack", 0.6f, (0.3f, "DropAttackActivate", 0), (0.55f, "StopAction", 0)),
                Clip("DownSwing", 0.6f, (0.3f, "SnakeSwingStart", 0), (0.55f, "StopAction", 0)),
            },
            ("Pelvis_Left", null, new Vector3(-0.3f, 1.6f, 0f)), ("Pelvis_Right", null, new Vector3(0.3f, 1.6f, 0f)),
            ("Spine01", null, new Vector3(0f, 2.2f, 0f)), ("Head", "Spine01", new Vector3(0f, 1.4f, 0f)),
            ("UpperArm_Left", "Spine01", new Vector3(-0.6f, 1f, 0f)), ("LowerArm_Left", "UpperArm_Left", new Vector3(-0.7f, 0f, 0f)),
            ("Wrist_Left", "LowerArm_Left", new Vector3(-0.6f, 0f, 0f)),
            ("UpperArm_Right", "Spine01", new Vector3(0.6f, 1f, 0f)), ("LowerArm_Right", "UpperArm_Right", new Vector3(0.7f, 0f, 0f)),
            ("Wrist_Right", "LowerArm_Right", new Vector3(0.6f, 0f, 0f)),
            ("Arm_Left", "LowerArm_Left", Vector3.zero), ("Arm_Right", "LowerArm_Right", Vector3.zero));
            var mp = Add<MinosPrime>(go);
            // Each Find path follows the bone parent chain exactly as listed above; a renamed or
            // reparented bone makes Find return null.
            mp.aimingBone = go.transform.Find("Model/Spine01");
            mp.swingLimbs = new[] { go.transform.Find("Model/Spine01/UpperArm_Left/LowerArm_Left/Arm_Left"),
                go.transform.Find("Model/Spine01/UpperArm_Right/LowerArm_Right/Arm_Right") };
            // The enemy ground check is a flat 0.8×0.3×0.8 trigger at the feet.
            var ground = Child(go, "GroundCheck", new Vector3(0f, 0.05f, 0f), typeof(BoxCollider), typeof(GroundCheckEnemy));
            ground.GetComponent<BoxCollider>().isTrigger = true;
            ground.GetComponent<BoxCollider>().size = new Vector3(0.8f, 0.3f, 0.8f);
            return go;
        }

        private static GameObject Guttertank()
        {
            // Arm_L_IK and Cannon_IK have no parent, so they hang directly under Model rather than
            // under Hips.
            var go = Enemy("Guttertank", EnemyType.Guttertank, 35f, 4f, new[]
            {
                Clip("Idle", 1f),
                Clip("Punch", 1f, (0.5f, "PunchActive", 0), (0.9f, "StopAction", 0)),
                Clip("PrepRocket", 1f, (0.5f, "FireRocket", 0), (0.8f, "StopAction", 0)),
                Clip("PrepMine", 1f, (0.5f, "PlaceMine", 0), (0.8f, "StopAction", 0)),
            },
            ("Hips", null, new Vector3(0f, 1.8f, 0f)), ("Head", "Hips", new Vector3(0f, 2f, 0.3f)),
            ("Elbow_L", "Hips", new Vector3(-1.2f, 0.6f, 0.4f)), ("Elbow_R", "Hips", new Vector3(1.2f, 0.6f, 0.4f)),
            ("Arm_L_IK", null, new Vector3(-1.2f, 1.5f, 1.2f)), ("Cannon_IK", null, new Vector3(1.2f, 1.5f, 1.2f)),
            ("Uppearm_L", "Hips", new Vector3(-1f, 1.2f, 0f)), ("Forearm_L", "Uppearm_L", new Vector3(-0.3f, -0.8f, 0f)),
            ("Hand_L", "Forearm_L", new Vector3(0f, -0.8f, 0.3f)),
            ("Uppearm_R", "Hips", new Vector3(1f, 1.2f, 0f)), ("Cannon", "Uppearm_R", new Vector3(0.3f, -0.8f, 0f)),
            ("Cannon_end", "Cannon", new Vector3(0f, -1f, 0.4f)));
            // The Guttertank component is added with none of its fields set here.
            Add<Guttertank>(go);
            return go;
        }

        private static void BuildShop(Vector3 at)
        {
            var shop = new GameObject("Shop");
            shop.transform.position = at;
            // The trigger box is 8×4×8 and raised 2, so for at = (0, 0, -20) it spans x -4 to 4, y
            // 0 to 4 and z -24 to -16, which leaves the player's start outside it.
            var zone = Add<BoxCollider>(shop);
            zone.isTrigger = true;
            zone.center = new Vector3(0f, 2f, 0f);
            zone.size = new Vector3(8f, 4f, 8f);
            Add<ShopZone>(shop);
            var canvas = new GameObject("Terminal", typeof(RectTransform), typeof(Canvas));
            canvas.transform.SetParent(shop.transform, false);
            canvas.transform.localPosition = new Vector3(0f, 2f, 3f);

            var column = new GameObject("Buttons", typeof(RectTransform), typeof(VerticalLayoutGroup));
            column.transform.SetParent(canvas.transform, false);
            column.GetComponent<VerticalLayoutGroup>().spacing = 10f;
            var main = Ui(canvas, "Main", typeof(Image));
            var enemies = Ui(canvas, "Enemies", typeof(Image));
            // The Enemies page starts hidden; the button below shows it and hides Main.
            enemies.SetActive(false);

            var button = Ui(column, "EnemiesButton", typeof(Image), typeof(Button), typeof(ShopButton));
            Text(button, "Text", "Enemies");
            var sb = button.GetComponent<ShopButton>();
            sb.toActivate = new[] { enemies };
            sb.toDeactivate = new[] { main };

            var pageTitle = Text(enemies, "PageTitle", "Enemies");
            var entryTitle = Text(enemies, "EntryTitle", "");
            var content = Text(enemies, "Content", "");
            var wrapper = Ui(enemies, "PreviewWrapper");
            wrapper.layer = PreviewLayer;
            var noise = Ui(enemies, "WickedNoise", typeof(Image));
            var list = Ui(enemies, "EnemyList", typeof(VerticalLayoutGroup));
            // A hidden button template under the list, with background, foreground and noise
            // images.
            var template = Ui(list, "EnemyButton", typeof(Button), typeof(ShopButton));
            var bg = Ui(template, "Background", typeof(Image)).GetComponent<Image>();
            var fg = Ui(template, "Foreground", typeof(Image)).GetComponent<Image>();
            var templateNoise = Ui(template, "Noise", typeof(Image)).GetComponent<Image>();
            template.SetActive(false);

            // EnemyInfoPage's fields are all set by name through Traverse, to the objects built
            // above.
            var page = Traverse.Create(Add<EnemyInfoPage>(enemies));
            page.Field("enemyPageTitle").SetValue(pageTitle);
            page.Field("enemyEntryTitle").SetValue(entryTitle);
            page.Field("enemyPageContent").SetValue(content);
            page.Field("enemyPreviewWrapper").SetValue(wrapper.transform);
            page.Field("wickedNoise").SetValue(noise);
            page.Field("enemyList").SetValue(list.transform);
            page.Field("buttonTemplate").SetValue(template);
            page.Field("buttonTemplateBackground").SetValue(bg);
            page.Field("buttonTemplateForeground").SetValue(fg);
            page.Field("buttonTemplateWickedNoise").SetValue(templateNoise);
        }

        private static GameObject Ui(GameObject parent, string name, params System.Type[] types)
        {
            // A RectTransform always comes first, then the requested types, all passed to the
            // GameObject constructor.
            var all = new List<System.Type> { typeof(RectTransform) };
            all.AddRange(types);
            var go = new GameObject(name, all.ToArray());
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static TMP_Text Text(GameObject parent, string name, string text)
        {
            var t = Ui(parent, name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            // Returns the TMP_Text, so callers can set its text or hand it on.
            t.text = text;
            return t;
        }
    }
}
