// Stand-ins for the game's hazards (global namespace): projectiles, explosions, shockwaves, the
// Guttertank's rocket (Grenade) and landmines. Each does the least that its name says; written
// from the plugin's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Flies forward; an unfriendly one hurts the player, a friendly one hurts enemies.</summary>
public class Projectile : MonoBehaviour
{
    public bool friendly;
    public float speed = 30f;
    public int damage = 30;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    private void Update()
    {
        transform.position += transform.forward * speed * Time.deltaTime;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            if (friendly) return;
            NewMovement.Instance.GetHurt(damage, true);
        }
        else if (friendly && other.TryGetComponent(out EnemyIdentifierIdentifier eii) && eii.eid && !eii.eid.dead)
            eii.eid.DeliverDamage(eii.eid.gameObject, transform.forward * 1000f, transform.position, damage / 10f, false);
        else if (other.gameObject.layer != 8) return;
        Destroy(gameObject);
    }
}

/// <summary>Hurts the player within its size once, as an explosion, and the enemies there.</summary>
public class Explosion : MonoBehaviour
{
    public float maxSize = 5f;
    public int damage = 50;
    private bool hasHitPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        NewMovement nm = NewMovement.Instance;
        if (!hasHitPlayer && nm && Vector3.Distance(nm.transform.position, transform.position) < maxSize)
        {
            hasHitPlayer = true;
            nm.GetHurt(damage, true, 1f, true);
        }
        foreach (EnemyIdentifier e in FindObjectsOfType<EnemyIdentifier>())
            if (!e.dead && Vector3.Distance(e.transform.position, transform.position) < maxSize)
                e.DeliverDamage(e.gameObject, Vector3.up * 1000f, transform.position, damage / 10f, false, 0f, null, false, true);
        Destroy(gameObject, 0.5f);
    }
}

/// <summary>Hurts the player on the ground nearby once.</summary>
public class PhysicalShockwave : MonoBehaviour
{
    public bool hasHurtPlayer;
    public float maxSize = 10f;
    public int damage = 20;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        NewMovement nm = NewMovement.Instance;
        if (!hasHurtPlayer && nm && Vector3.Distance(nm.transform.position, transform.position) < maxSize)
        {
            hasHurtPlayer = true;
            nm.GetHurt(damage, true);
        }
        Destroy(gameObject, 0.5f);
    }
}

/// <summary>A rocket: it explodes where it hits, sparing the enemy types it ignores.</summary>
public class Grenade : MonoBehaviour
{
    public EnemyIdentifier originEnemy;
    public List<EnemyType> ignoreEnemyType = new List<EnemyType>();
    private bool exploded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (other.TryGetComponent(out EnemyIdentifierIdentifier eii) && eii.eid && ignoreEnemyType.Contains(eii.eid.enemyType))
            return;
        Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision) => Explode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode(bool big = false, bool harmless = false, bool super = false)
    {
        if (exploded) return;
        exploded = true;
        var go = new GameObject("Rocket Explosion");
        go.transform.position = transform.position;
        go.AddComponent<Explosion>();
        Destroy(gameObject);
    }
}

/// <summary>A mine: something stepping on it arms it, and it explodes after the delay.</summary>
public class Landmine : MonoBehaviour
{
    public EnemyIdentifier originEnemy;
    private bool activated;
    private float fuse;

    public void Activate(float delay = 0.5f)
    {
        if (activated) return;
        activated = true;
        fuse = delay;
    }

    private void Update()
    {
        if (!activated) return;
        fuse -= Time.deltaTime;
        if (fuse <= 0f) Explode(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player") || other.TryGetComponent(out EnemyIdentifierIdentifier _)) Activate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode(bool super)
    {
        var go = new GameObject("Landmine Explosion");
        go.transform.position = transform.position;
        go.AddComponent<Explosion>();
        Destroy(gameObject);
    }
}
