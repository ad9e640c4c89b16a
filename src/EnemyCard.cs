/*
 * Builds a floating, lit card for an enemy type and collects it when a living player comes within
 * reach. Update depends on the child order Spawn creates: child 0 is the cube and child 1 is the
 * label. Enabled cards sit in a static list that OnGround searches, so DropCardOnDeath can skip a
 * type that already has a card out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EnemyTransform;

// Dropped enemy card: bobs in place and unlocks its enemy type when the player walks into it.
internal sealed class EnemyCard : MonoBehaviour
{
    private const float PickupRadius = 2.5f;

    public EnemyType Type;
    /// <summary>
    /// Holds every enabled card. The truth check in OnGround skips entries whose objects were
    /// destroyed.
    /// </summary>
    private static readonly List<EnemyCard> live = new();
    private Vector3 basePos;
    private float t;

    public static bool OnGround(EnemyType type) =>
        live.Exists(c => c && c.Type == type);

    private void OnEnable() => live.Add(this);
    private void OnDisable() => live.Remove(this);

    public static EnemyCard Spawn(EnemyType type, Vector3 pos)
    {
        var go = new GameObject($"EnemyCard ({type})");
        go.transform.position = pos;
        var quad = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The collider is removed so the cube doesn't block the player. Pickup is decided by
        // distance, not physics.
        Object.Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(go.transform, false);
        quad.transform.localScale = new Vector3(0.7f, 1f, 0.06f);
        quad.GetComponent<MeshRenderer>().material.color = new Color(1f, 0.15f, 0.1f);
        var light = go.AddComponent<Light>();
        light.color = new Color(1f, 0.3f, 0.2f);
        light.range = 6f;
        light.intensity = 3f;
        var label = new GameObject("Label");
        label.transform.SetParent(go.transform, false);
        label.transform.localPosition = new Vector3(0f, 0.9f, 0f);
        var text = label.AddComponent<TextMesh>();
        text.text = Names.Pretty(type).ToUpperInvariant();
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.GetComponent<MeshRenderer>().material = text.font.material;
        text.anchor = TextAnchor.LowerCenter;
        text.characterSize = 0.08f;
        text.fontSize = 48;
        text.color = Color.white;
        var card = go.AddComponent<EnemyCard>();
        card.Type = type;
        // basePos anchors the bob. Update rewrites transform.position from it every frame, so
        // moving a card also means updating basePos.
        card.basePos = pos;
        return card;
    }

    private void Update()
    {
        t += Time.deltaTime;
        // The card bobs ±0.2 units. At t=0.628s, sin(1.57)≈1 puts it 0.2 above basePos.
        transform.position = basePos + Vector3.up * (Mathf.Sin(t * 2.5f) * 0.2f);
        transform.GetChild(0).Rotate(Vector3.up, 120f * Time.deltaTime);
        var cam = Camera.main;
        if (cam) transform.GetChild(1).rotation =
            Quaternion.LookRotation(transform.GetChild(1).position - cam.transform.position);
        var player = MonoSingleton<NewMovement>.Instance;
        if (player && !player.dead && Vector3.Distance(player.transform.position, transform.position) < PickupRadius)
            PickUp();
    }

    private void PickUp()
    {
        // Unlock reports whether the type is new. The toast and the 100 style points are given
        // only on a first pickup, but the card is destroyed either way.
        bool fresh = Unlocks.Unlock(Type);
        if (fresh) Hud.Toast($"<color=#FF4343>ENEMY CARD</color>: {Names.Pretty(Type).ToUpperInvariant()}");
        if (fresh) MonoSingleton<StyleHUD>.Instance?.AddPoints(100, "<color=red>ENEMY CARD</color>");
        Plugin.Log.LogInfo($"Picked up card {Type} (new: {fresh})");
        Object.Destroy(gameObject);
    }
}
