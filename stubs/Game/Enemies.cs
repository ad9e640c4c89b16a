// Stand-ins for the game's enemy classes (global namespace): identifiers, the tracker, targets, the
// Enemy machine, the Filth (ZombieMelee and its SwingCheck2), the Guttertank and Minos Prime, and
// the enemy database. Each does the least that its name says; written from the plugin's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Gives enemies just enough behaviour to be driven from outside. An EnemyIdentifier holds type,
/// health and target, and joins EnemyTracker's list in Awake only if the tracker's Instance already
/// exists. DeliverDamage subtracts the multiplier from health and calls ProcessDeath at zero or
/// below, which marks it dead and removes it from the tracker. SwingCheck2 enables its collider
/// between DamageStart and DamageStop and hits each collider at most once in that span: the player
/// through NewMovement for its damage, or another enemy for damage / 10 (30 gives 3) unless
/// CheckHurtException spares the same type. ZombieMelee, Guttertank and MinosPrime set inAction
/// when they start an action and play its clip. For most of these actions inAction stays set until
/// StopAction (or JumpEnd for the Filth) is called.
/// </summary>
public enum EnemyType
{
    Filth, Stray, MaliciousFace, HideousMass, V2Second, GabrielSecond, MinosPrime, SisyphusPrime, FleshPrison,
    FleshPanopticon, CancerousRodent, VeryCancerousRodent, BigJohnator, MirrorReaper, Mandalore, Centaur, Guttertank,
}

public enum MPAttack { Combo, Boxing, ProjectilePunch }

public class EnemyTarget
{
    private readonly Transform targetTransform;

    public EnemyTarget(Transform t) { targetTransform = t; }

    public EnemyTarget(EnemyIdentifier eid) { targetTransform = eid.transform; }

    public Vector3 position => targetTransform ? targetTransform.position : Vector3.zero;
}

public class EnemyTracker : MonoSingleton<EnemyTracker>
{
    private readonly List<EnemyIdentifier> enemies = new List<EnemyIdentifier>();

    public List<EnemyIdentifier> GetCurrentEnemies() => enemies.Where(e => e && !e.dead).ToList();
    public void AddEnemy(EnemyIdentifier eid)
    {
        if (!enemies.Contains(eid)) enemies.Add(eid);
    }
    public void RemoveEnemy(EnemyIdentifier eid) => enemies.Remove(eid);
}

public class EnemyIdentifierIdentifier : MonoBehaviour
{
    public EnemyIdentifier eid;
}

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public float health = 10f;
    public bool dead;
    public EnemyTarget target;
    public string hitter;
    public bool puppet;
    public Transform overrideCenter;
    public GameObject weakPoint;
    public bool ignorePlayer;
    public bool dontCountAsKills;
    public bool dontUnlockBestiary;

    private void Awake()
    {
        if (EnemyTracker.Instance) EnemyTracker.Instance.AddEnemy(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode,
        float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false,
        bool fromExplosion = false)
    {
        if (dead) return;
        health -= multiplier;
        if (health <= 0f) ProcessDeath(fromExplosion);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessDeath(bool fromExplosion = false)
    {
        dead = true;
        if (EnemyTracker.Instance) EnemyTracker.Instance.RemoveEnemy(this);
        Debug.Log($"{enemyType} died");
    }

    /// <summary>An attack by an enemy of the same kind spares it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckHurtException(EnemyType attacker) => attacker == enemyType;
}

/// <summary>The enemy machine: it heads for its target.</summary>
public class Enemy : MonoBehaviour
{
    public Animator anim;
    public float health;
    public GameObject chest;
    private EnemyIdentifier eid;
    private NavMeshAgent nma;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!eid) eid = GetComponent<EnemyIdentifier>();
        if (eid && !eid.dead && eid.target != null && !eid.ignorePlayer) SetDestination(eid.target.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!nma || !nma.enabled || !nma.updatePosition || (eid && eid.dead)) return;
        Vector3 to = nma.destination - transform.position;
        to.y = 0f;
        if (to.magnitude > 1.5f) transform.position += to.normalized * nma.speed * Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 position)
    {
        if (!nma) nma = GetComponent<NavMeshAgent>();
        if (nma && nma.enabled) nma.SetDestination(position);
    }
}

/// <summary>An enemy's ground check: set when it touches the environment.</summary>
public class GroundCheckEnemy : MonoBehaviour
{
    public bool onGround;

    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.layer == 8) onGround = true;
    }
}

/// <summary>A melee hit box: while its owner is damaging, what it touches is hit once.</summary>
public class SwingCheck2 : MonoBehaviour
{
    [SerializeField] private EnemyIdentifier eid;
    [SerializeField] private EnemyType type;
    public int damage = 30;
    public bool damaging;
    private readonly List<Collider> hit = new List<Collider>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!eid) eid = GetComponentInParent<EnemyIdentifier>();
        if (eid) type = eid.enemyType;
    }

    public void OverrideEnemyIdentifier(EnemyIdentifier newEid) => eid = newEid;

    public void DamageStart()
    {
        damaging = true;
        hit.Clear();
        Collider col = GetComponent<Collider>();
        if (col) col.enabled = true;
    }

    public void DamageStop()
    {
        damaging = false;
        Collider col = GetComponent<Collider>();
        if (col) col.enabled = false;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (damaging && !hit.Contains(other)) CheckCollision(other);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckCollision(Collider other)
    {
        hit.Add(other);
        if (other.CompareTag("Player"))
        {
            if (NewMovement.Instance) NewMovement.Instance.GetHurt(damage, true);
        }
        else if (other.TryGetComponent(out EnemyIdentifierIdentifier eii) && eii.eid && eii.eid != eid)
            CheckEidCollision(eii);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckEidCollision(EnemyIdentifierIdentifier eii)
    {
        if (!eii.eid.CheckHurtException(type))
            eii.eid.DeliverDamage(eii.eid.gameObject, transform.forward * 1000f, transform.position, damage / 10f, false);
    }
}

/// <summary>The Filth: a bite when its target is close, and a dive.</summary>
public class ZombieMelee : MonoBehaviour
{
    public bool damaging;
    public bool diving;
    public GameObject swingSound;
    public SwingCheck2 swingCheck;
    [SerializeField] private Transform modelTransform;
    private bool inAction;
    private Vector3 diveTargetPos;
    private Animator anim;
    private EnemyIdentifier eid;
    private Rigidbody rb;

    private void Awake()
    {
        anim = GetComponentInChildren<Animator>();
        eid = GetComponent<EnemyIdentifier>();
        rb = GetComponent<Rigidbody>();
        if (!swingCheck) swingCheck = GetComponentInChildren<SwingCheck2>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!inAction && eid && !eid.dead && eid.target != null && Vector3.Distance(eid.target.position, transform.position) < 3f)
            Swing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (diving && rb && !rb.isKinematic) rb.velocity += Vector3.down * 40f * Time.fixedDeltaTime;
    }

    public void Swing()
    {
        inAction = true;
        if (anim) anim.Play("Swing");
    }

    public void DamageStart()
    {
        damaging = true;
        if (swingCheck) swingCheck.DamageStart();
    }

    public void DamageEnd()
    {
        damaging = false;
        if (swingCheck) swingCheck.DamageStop();
    }

    public void StopAction() => inAction = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpStart()
    {
        diving = true;
        if (rb && !rb.isKinematic) rb.velocity = (diveTargetPos - transform.position).normalized * 20f + Vector3.up * 10f;
        DamageStart();
    }

    public void JumpEnd()
    {
        diving = false;
        inAction = false;
        DamageEnd();
    }
}

/// <summary>The Guttertank: a charging punch, a rocket and landmines.</summary>
public class Guttertank : MonoBehaviour
{
    private bool inAction;
    private bool moveForward;
    private Rigidbody rb;
    private Animator anim;
    private EnemyIdentifier eid;
    private float thinkTimer;
    private readonly List<Landmine> mines = new List<Landmine>();

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        anim = GetComponentInChildren<Animator>();
        eid = GetComponent<EnemyIdentifier>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        thinkTimer -= Time.deltaTime;
        if (thinkTimer <= 0f)
        {
            thinkTimer = 0.5f;
            SlowUpdate();
        }
        if (inAction && moveForward && rb && !rb.isKinematic)
            rb.velocity = new Vector3(transform.forward.x * 20f, rb.velocity.y, transform.forward.z * 20f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (inAction || !eid || eid.dead || eid.target == null) return;
        float d = Vector3.Distance(eid.target.position, transform.position);
        if (d < 8f) Punch();
        else if (d < 40f) PrepRocket();
    }

    private void Act(string clip, bool forward)
    {
        inAction = true;
        moveForward = forward;
        if (forward && rb) rb.isKinematic = false;
        if (anim) anim.Play(clip);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Punch() => Act("Punch", true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PunchActive()
    {
        moveForward = false;
        if (rb) rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
        Vector3 fist = transform.position + transform.forward * 3f + Vector3.up * 2f;
        NewMovement nm = NewMovement.Instance;
        if (nm && Vector3.Distance(nm.transform.position, fist) < 3f) nm.GetHurt(40, true);
        foreach (EnemyIdentifier e in FindObjectsOfType<EnemyIdentifier>())
            if (e != eid && !e.dead && Vector3.Distance(e.transform.position + Vector3.up, fist) < 3f)
                e.DeliverDamage(e.gameObject, transform.forward * 5000f, fist, 4f, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrepRocket() => Act("PrepRocket", false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireRocket()
    {
        Vector3 from = transform.position + Vector3.up * 3f + transform.forward * 2f;
        Vector3 to = eid && eid.target != null ? eid.target.position : from + transform.forward * 10f;
        var go = new GameObject("Rocket");
        go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(to - from));
        go.AddComponent<SphereCollider>().isTrigger = true;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.velocity = (to - from).normalized * 40f;
        Grenade g = go.AddComponent<Grenade>();
        g.originEnemy = eid;
        g.ignoreEnemyType.Add(EnemyType.Guttertank);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrepMine() => Act("PrepMine", false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceMine()
    {
        var go = new GameObject("Landmine");
        go.transform.position = transform.position + transform.forward * 2f;
        var col = go.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = new Vector3(2f, 0.5f, 2f);
        Landmine mine = go.AddComponent<Landmine>();
        mine.originEnemy = eid;
        mines.Add(mine);
    }

    /// <summary>False when one of its mines lies close by or five are out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckMines()
    {
        mines.RemoveAll(m => !m);
        return mines.Count < 5 && mines.All(m => Vector3.Distance(m.transform.position, transform.position) > 8f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Halt()
    {
        moveForward = false;
        if (rb) rb.velocity = Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StopAction()
    {
        inAction = false;
        moveForward = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FallImpact()
    {
        if (eid) eid.DeliverDamage(gameObject, Vector3.zero, transform.position, 1f, false);
    }
}

/// <summary>Minos Prime: a set of melee and ranged moves, each an action with its own clip.</summary>
public class MinosPrime : MonoBehaviour
{
    public Transform aimingBone;
    public Transform[] swingLimbs = new Transform[0];
    private bool inAction;
    private bool jumping;
    private bool enraged;
    private MPAttack previousCombo;
    private GroundCheckEnemy gce;
    private Rigidbody rb;
    private Animator anim;
    private EnemyIdentifier eid;
    private float startHealth;

    private void Awake()
    {
        gce = GetComponentInChildren<GroundCheckEnemy>(true);
        rb = GetComponent<Rigidbody>();
        anim = GetComponentInChildren<Animator>();
        eid = GetComponent<EnemyIdentifier>();
        startHealth = eid ? eid.health : 1f;
    }

    private Vector3 TargetPos => eid && eid.target != null ? eid.target.position : transform.position + transform.forward * 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (eid && eid.health < startHealth / 2f) enraged = true;
        if (inAction || !eid || eid.dead || eid.target == null) return;
        if (gce && gce.onGround) PickGroundedAttack();
        else PickAirAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() => CustomPhysics();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomPhysics()
    {
        if (!rb) return;
        bool grounded = gce && gce.onGround;
        // Standing idle it is kinematic; off the ground or acting, it moves under its own gravity.
        if (rb.isKinematic)
        {
            if (grounded || inAction) return;
            rb.isKinematic = false;
        }
        if (jumping && rb.velocity.y <= 0f) jumping = false;
        if (!grounded || jumping) rb.velocity += Vector3.down * 40f * Time.fixedDeltaTime;
        else if (inAction) rb.velocity = new Vector3(rb.velocity.x * 0.8f, Mathf.Max(0f, rb.velocity.y), rb.velocity.z * 0.8f);
        else
        {
            rb.velocity = Vector3.zero;
            rb.isKinematic = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PickGroundedAttack() => Combo();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PickAirAttack() => DownSwing();

    private void Act(string clip, Vector3 velocity, bool leaveGround = false)
    {
        inAction = true;
        if (rb)
        {
            rb.isKinematic = false;
            rb.velocity = velocity;
        }
        if (leaveGround && gce) gce.onGround = false;
        if (anim) anim.Play(clip);
    }

    private Vector3 Toward(float speed)
    {
        Vector3 d = TargetPos - transform.position;
        d.y = 0f;
        return d.normalized * speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Combo()
    {
        previousCombo = MPAttack.Combo;
        Act("Combo", Toward(5f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Boxing()
    {
        previousCombo = MPAttack.Boxing;
        Act("Boxing", Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Dropkick() => Act("Dropkick", Toward(40f));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectilePunch() => Act("ProjectilePunch", Vector3.zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Jump()
    {
        jumping = true;
        Act("Jump", Vector3.up * 30f, true);
        inAction = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Uppercut() => Act("Uppercut", Vector3.up * 25f, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RiderKick() => Act("RiderKick", Vector3.zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropAttack() => Act("DropAttack", Vector3.down * 60f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DownSwing() => Act("DownSwing", Vector3.zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportAnywhere() => Teleport(TargetPos + Vector3.up * 10f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Teleport(Vector3 point)
    {
        transform.position = point;
        if (gce) gce.onGround = false;
    }

    // A blow at a point: the player and other enemies within the radius are hit.
    private void Strike(Vector3 at, float radius, int playerDamage, float enemyDamage)
    {
        NewMovement nm = NewMovement.Instance;
        if (nm && Vector3.Distance(nm.transform.position, at) < radius) nm.GetHurt(playerDamage, true);
        foreach (EnemyIdentifier e in FindObjectsOfType<EnemyIdentifier>())
            if (e != eid && !e.dead && Vector3.Distance(e.transform.position + Vector3.up, at) < radius)
                e.DeliverDamage(e.gameObject, (e.transform.position - transform.position).normalized * 5000f, at, enemyDamage, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SnakeSwingStart(int limb)
    {
        Transform t = limb >= 0 && limb < swingLimbs.Length ? swingLimbs[limb] : null;
        Strike((t ? t.position : transform.position + Vector3.up * 2f) + transform.forward * 2f, 4f, 30, 3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UppercutActivate() => Strike(transform.position + transform.forward * 2f + Vector3.up * 2f, 4f, 30, 4f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileCharge() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileShoot()
    {
        Vector3 from = aimingBone ? aimingBone.position : transform.position + Vector3.up * 3f;
        var go = new GameObject("Snake Projectile");
        go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(TargetPos - from));
        go.AddComponent<SphereCollider>().isTrigger = true;
        go.AddComponent<Projectile>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RiderKickActivate()
    {
        Vector3 from = aimingBone ? aimingBone.position : transform.position;
        AirRaycastAttack(TargetPos - from);
    }

    /// <summary>A ray along the direction; where it hits, Minos lands there and strikes; where it hits nothing, the attack is dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AirRaycastAttack(Vector3 direction)
    {
        Vector3 from = aimingBone ? aimingBone.position : transform.position;
        if (!Physics.Raycast(from, direction, out RaycastHit hit, 250f, LayerMaskDefaults.Get(LMD.Environment)))
        {
            StopAction();
            return;
        }
        transform.position = hit.point;
        Strike(hit.point, 5f, 40, 5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropAttackActivate()
    {
        Explosion();
        var go = new GameObject("Shockwave");
        go.transform.position = transform.position;
        go.AddComponent<PhysicalShockwave>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Explosion()
    {
        var go = new GameObject("Explosion");
        go.transform.position = transform.position + Vector3.up;
        go.AddComponent<Explosion>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Rubble() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageStop() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAction() => inAction = false;
}

public class SpawnableObject : ScriptableObject
{
    public EnemyType enemyType;
    public GameObject gameObject;
    public string objectName;
    public string description;
    public string type;
    public Color backgroundColor;
    public Sprite gridIcon;
    public GameObject preview;
    public Vector3 menuOffset;
    public Vector3 menuScale = Vector3.one;
}

public class SpawnableObjectsDatabase : ScriptableObject
{
    public SpawnableObject[] enemies = new SpawnableObject[0];
}
