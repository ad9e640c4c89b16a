// Stand-ins for the game's player-side classes (global namespace): MonoSingleton, NewMovement (V1),
// its camera, input, guns, fist, hook and HUD, and the level's managers. Each does the least that
// its name says, so that the plugin's code runs on real state; written from the plugin's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Gives the game a minimal player and level built on singletons. A MonoSingleton sets the static
/// Instance in Awake and clears it in OnDestroy only if Instance is still that object, so the last
/// one to wake is the one that stays. InputManager's InputSource holds action states that are
/// written from outside; NewMovement, FistControl and HookArm read them in Update. NewMovement's
/// FixedUpdate walks along CameraController's yaw and applies its own gravity of 40 per second
/// squared. It also snaps V1 onto layer-8 ground found by a short downward ray. GetHurt lowers hp,
/// never below zero, and sets dead at zero. GunControl's SwitchWeapon counts slots from 1 and
/// refreshes WeaponHUD.
/// </summary>
public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }

    protected virtual void Awake() => Instance = (T)this;

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

/// <summary>One of the game's input actions, set by the host each frame.</summary>
public class InputActionState
{
    public bool WasPerformedThisFrame { get; set; }
    public bool IsPressed { get; set; }
    public Vector2 Value { get; set; }

    public T ReadValue<T>() => (T)(object)Value;
}

public class PlayerInput
{
    public InputActionState Fire1 = new InputActionState();
    public InputActionState Fire2 = new InputActionState();
    public InputActionState Punch = new InputActionState();
    public InputActionState Dodge = new InputActionState();
    public InputActionState Slide = new InputActionState();
    public InputActionState Jump = new InputActionState();
    public InputActionState Hook = new InputActionState();
    public InputActionState Move = new InputActionState();

    public IEnumerable<InputActionState> Buttons => new[] { Fire1, Fire2, Punch, Dodge, Slide, Jump, Hook };
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource = new PlayerInput();
    public bool ScrRev;
}

public class GroundCheck : MonoBehaviour
{
    public bool onGround;
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public Rigidbody rb;
    public CapsuleCollider playerCollider;
    public GroundCheck gc;
    public int hp = 100;
    public bool dead;
    public bool activated = true;
    public float walkSpeed = 10f;
    public bool jumping;
    public bool sliding;
    public bool slowMode;
    public int gamepadFreezeCount;

    private void Update()
    {
        if (!activated || dead || !InputManager.Instance) return;
        PlayerInput input = InputManager.Instance.InputSource;
        if (input.Jump.WasPerformedThisFrame && gc && gc.onGround) Jump();
        if (input.Dodge.WasPerformedThisFrame) Dodge();
        if (input.Slide.WasPerformedThisFrame && gc && gc.onGround) StartSlide();
    }

    // V1 walks along the camera's yaw, falls under its own gravity and stands on the environment
    // below its feet.
    private void FixedUpdate()
    {
        if (rb.isKinematic || !playerCollider) return;
        if (activated && !dead && InputManager.Instance)
        {
            Vector2 move = InputManager.Instance.InputSource.Move.ReadValue<Vector2>();
            Transform cam = CameraController.Instance ? CameraController.Instance.transform : transform;
            Quaternion yaw = Quaternion.Euler(0f, cam.eulerAngles.y, 0f);
            Vector3 flat = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
            // Held input sets the walk; on the ground with none, V1 comes to a stop.
            if (move.sqrMagnitude > 0f) flat = yaw * new Vector3(move.x, 0f, move.y) * walkSpeed;
            else if (gc && gc.onGround && !jumping) flat = Vector3.MoveTowards(flat, Vector3.zero, 100f * Time.fixedDeltaTime);
            rb.velocity = new Vector3(flat.x, rb.velocity.y, flat.z);
        }
        float feet = playerCollider.bounds.min.y;
        float fall = Mathf.Max(0f, -rb.velocity.y * Time.fixedDeltaTime);
        Vector3 from = new Vector3(transform.position.x, feet + 0.1f, transform.position.z);
        RaycastHit hit = default;
        bool ground = rb.velocity.y <= 0.01f && Physics.Raycast(from, Vector3.down, out hit, 0.15f + fall,
            LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
        if (gc) gc.onGround = ground;
        if (ground)
        {
            transform.position += Vector3.up * (hit.point.y - feet);
            rb.velocity = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
            jumping = false;
        }
        else rb.velocity += Vector3.down * 40f * Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        jumping = true;
        rb.velocity = new Vector3(rb.velocity.x, 15f, rb.velocity.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge()
    {
        Vector3 flat = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
        Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward;
        rb.velocity = dir * 50f + Vector3.up * rb.velocity.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSlide() => sliding = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier = 1f, bool explosion = false,
        bool instablack = false, float hardDamageMultiplier = 0.35f, bool ignoreInvincibility = false)
    {
        if (dead || damage <= 0) return;
        hp = Mathf.Max(0, hp - damage);
        Debug.Log($"V1 hurt: {damage} (hp {hp})");
        if (hp == 0) dead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchFromPoint(Vector3 position, float strength, float maxDistance = 1f)
    {
        Vector3 away = (transform.position - position).normalized;
        rb.velocity = (away + Vector3.up).normalized * strength;
    }
}

public class CameraController : MonoSingleton<CameraController>
{
    public Camera cam;
    [SerializeField] private Camera hudCamera;
    public float rotationY;

    private void Update() => transform.localRotation = Quaternion.Euler(0f, rotationY, 0f);
}

public class GunControl : MonoSingleton<GunControl>
{
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public GameObject currentWeapon;
    public bool activated = true;
    public int currentSlot;
    private float scrollCooldown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (scrollCooldown > 0f)
        {
            scrollCooldown = Mathf.Max(0f, scrollCooldown - Time.deltaTime);
            return;
        }
        float scroll = UnityEngine.InputSystem.Mouse.current.scroll.ReadValue().y;
        if (!activated || scroll == 0f || slots.Count == 0) return;
        if (InputManager.Instance && InputManager.Instance.ScrRev) scroll = -scroll;
        int next = ((currentSlot - 1 + (scroll > 0f ? 1 : -1)) % slots.Count + slots.Count) % slots.Count;
        SwitchWeapon(next + 1, null, false, false, false);
        scrollCooldown = 0.1f;
    }

    /// <summary>Shows the first weapon of a slot, counted from 1, and hides the others.</summary>
    public void SwitchWeapon(int target, List<GameObject> slot = null, bool lastUsed = false, bool useRetainedVariation = false,
        bool scrolled = false)
    {
        if (target < 1 || target > slots.Count || slots[target - 1].Count == 0) return;
        currentSlot = target;
        currentWeapon = slots[target - 1][0];
        foreach (List<GameObject> list in slots)
            foreach (GameObject w in list)
                if (w) w.SetActive(activated && w == currentWeapon);
        WeaponHUD hud = WeaponHUD.Instance;
        if (hud) hud.UpdateImage();
    }

    public void NoWeapon()
    {
        activated = false;
        if (currentWeapon) currentWeapon.SetActive(false);
    }

    public void YesWeapon()
    {
        activated = true;
        if (currentWeapon) currentWeapon.SetActive(true);
    }

    public void UpdateWeaponList(bool firstTime = false)
    {
        slots.RemoveAll(s => s == null);
    }
}

public class FistControl : MonoSingleton<FistControl>
{
    public GameObject currentArm;
    public int punches;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (InputManager.Instance && InputManager.Instance.InputSource.Punch.WasPerformedThisFrame && currentArm
            && currentArm.activeSelf)
            punches++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NoFist()
    {
        if (currentArm) currentArm.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void YesFist()
    {
        if (currentArm) currentArm.SetActive(true);
    }
}

public enum HookState { Ready, Throwing }

public class HookArm : MonoSingleton<HookArm>
{
    public HookState state = HookState.Ready;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (InputManager.Instance && InputManager.Instance.InputSource.Hook.WasPerformedThisFrame && state == HookState.Ready)
            state = HookState.Throwing;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }

    public void Cancel() => state = HookState.Ready;
}

public class HudMessageReceiver : MonoSingleton<HudMessageReceiver>
{
    public string lastMessage;

    public void SendHudMessage(string newmessage, string newinput = "", string newmessage2 = "", int delay = 0,
        bool silent = false, bool dontOverwrite = false, bool hideAfter = true)
    {
        lastMessage = newmessage;
        System.Console.WriteLine("[HUD] " + newmessage);
    }
}

public class StyleHUD : MonoSingleton<StyleHUD>
{
    public int score;

    public void AddPoints(int points, string pointID, GameObject sourceWeapon = null, EnemyIdentifier eid = null,
        int count = -1, string prefix = "", string postfix = "")
    {
        score += points;
        System.Console.WriteLine($"[STYLE] +{points} {pointID}");
    }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public bool majorUsed;
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused;
}

public class HudController : MonoSingleton<HudController>
{
    public GameObject gunCanvas;
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    public bool PlayerInputLocked;
}

public class CheatsController : MonoSingleton<CheatsController>
{
    public GameObject spawnerArm;
}

public static class SceneHelper
{
    public static string CurrentScene { get; private set; } = "Level 0-1";

    public static void LoadScene(string sceneName, bool noBlocker = false) => CurrentScene = sceneName;
}

/// <summary>The HUD's weapon picture: the held weapon's icon, from its WeaponIcon.</summary>
public class WeaponHUD : MonoSingleton<WeaponHUD>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateImage()
    {
        GunControl gc = GunControl.Instance;
        WeaponIcon icon = gc && gc.currentWeapon ? gc.currentWeapon.GetComponent<WeaponIcon>() : null;
        Image image = GetComponent<Image>();
        if (!icon || !icon.weaponDescriptor || !image) return;
        image.sprite = icon.weaponDescriptor.icon;
        image.color = icon.weaponDescriptor.variationColor == WeaponVariant.RedVariant ? Color.red : Color.white;
        image.preserveAspect = false;
    }
}

public enum WeaponVariant { BlueVariant, RedVariant = 2 }

public class WeaponDescriptor : ScriptableObject
{
    public string weaponName;
    public Sprite icon;
    public Sprite glowIcon;
    public WeaponVariant variationColor;
}

public class WeaponIcon : MonoBehaviour
{
    public WeaponDescriptor weaponDescriptor;
    [SerializeField] private Renderer[] variationColoredRenderers = new Renderer[0];
    [SerializeField] private Image[] variationColoredImages = new Image[0];

    public void UpdateIcon()
    {
        WeaponHUD hud = WeaponHUD.Instance;
        if (hud) hud.UpdateImage();
    }
}

public class Spin : MonoBehaviour
{
    public Vector3 spinDirection;
    public float speed;

    private void Update() => transform.Rotate(spinDirection, speed * Time.deltaTime);
}

public enum LMD { Environment, EnemiesAndEnvironment = 3 }

public static class LayerMaskDefaults
{
    // The environment is layer 8; the enemies' layers are 10 and 11.
    public static LayerMask Get(LMD mask) => mask == LMD.EnemiesAndEnvironment ? (1 << 8) | (1 << 10) | (1 << 11) : 1 << 8;
}

public class ShopZone : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

/// <summary>A terminal button: a click shows its pages and hides others.</summary>
public class ShopButton : MonoBehaviour
{
    public GameObject[] toActivate = new GameObject[0];
    public GameObject[] toDeactivate = new GameObject[0];
    public bool deactivated;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (deactivated) return;
        foreach (GameObject g in toDeactivate) if (g) g.SetActive(false);
        foreach (GameObject g in toActivate) if (g) g.SetActive(true);
    }
}

/// <summary>The shop's Enemies page; it lists the enemies that the bestiary has.</summary>
public class EnemyInfoPage : MonoBehaviour
{
    [SerializeField] private TMP_Text enemyPageTitle;
    [SerializeField] private TMP_Text enemyEntryTitle;
    [SerializeField] private TMP_Text enemyPageContent;
    [SerializeField] private Transform enemyPreviewWrapper;
    [SerializeField] private GameObject wickedNoise;
    [SerializeField] private Transform enemyList;
    [SerializeField] private GameObject buttonTemplate;
    [SerializeField] private Image buttonTemplateBackground;
    [SerializeField] private Image buttonTemplateForeground;
    [SerializeField] private Image buttonTemplateWickedNoise;
}
