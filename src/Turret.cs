/*
 * Builds a spotlight turret under the ship's elevator transform, puts it on a flat, open roof
 * spot, and animates it every frame from the host's state. Check builds the turret when it is
 * missing and places it again only when the hull object changes; Remove tears it down and forces a
 * new placement. Tick turns the yaw column and head, switches the beam, plays cues and tints the
 * lens and coil materials. Ray, LensWorld and AimAt all use the same pivot and rotation order as
 * the drawn head, so angles and world points convert both ways. Zap runs a coroutine that draws a
 * short jagged arc and a fading flash.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace ShipTurret;

internal static class Turret
{
    /// <summary>
    /// Null until Build succeeds. Built tests it, and Remove sets it back to null.
    /// </summary>
    internal static GameObject Root;
    private static Transform _yaw, _head;
    private static Light _beam;
    private static Material _lensMat, _coilMat;
    private static AudioSource _audio;
    /// <summary>
    /// The hull the turret was last placed for. _hullKnown tells a null hull that was placed for
    /// apart from no placement at all.
    /// </summary>
    private static GameObject _hullAt;
    private static bool _hullKnown;
    /// <summary>
    /// ulong.MaxValue means no operator. Tick compares against it to choose the wake or sleep cue.
    /// </summary>
    private static ulong _operatorShown = ulong.MaxValue;

    /// <summary>
    /// Smoothed angles as drawn, which can lag behind the host's angles.
    /// </summary>
    private static float _yawNow, _pitchNow;
    /// <summary>
    /// The copied bulb's own intensity. ApplyBeam multiplies it by 6.
    /// </summary>
    private static float _beamCandela;
    private static bool _lightShown;

    private static readonly Color LensOff  = new(0.10f, 0.11f, 0.12f);
    private static readonly Color LensOn   = new(1.0f, 0.93f, 0.78f);
    private static readonly Color CoilReady = new(0.35f, 0.75f, 1.0f);
    private static readonly Color CoilCold  = new(0.12f, 0.10f, 0.08f);
    private static readonly Color CoilHot   = new(1.0f, 0.28f, 0.06f);

    internal static bool Built => Root != null;

    /// <summary>
    /// Returns early when the turret is built and already placed for this same hull, including a
    /// null hull. Build can return without creating Root, so Place runs only if Built became true.
    /// </summary>
    internal static void Check()
    {
        GameObject hull = Hooks.Hull;
        if (Built && _hullKnown && hull == _hullAt) return;
        if (!Built) Build();
        if (Built) Place(hull);
    }

    /// <summary>
    /// Clearing _hullKnown makes the next Check place the turret again even when the hull has not
    /// changed.
    /// </summary>
    internal static void Remove()
    {
        if (View.Open) View.Close();
        if (Root != null) Object.Destroy(Root);
        Root = null; _beam = null; _audio = null;
        _hullKnown = false;
    }

    private static void Build()
    {
        StartOfRound sor = StartOfRound.Instance;
        // Returns quietly while the ship or the base mesh is not ready, so a later Check can try
        // again.
        if (sor == null || sor.elevatorTransform == null || !Art.Meshes.ContainsKey("Base")) return;
        Sounds.Find();

        Material body = Mat(LitSource(sor), "Body", Art.Palette);
        _lensMat = UnlitMat("Lens", LensOff);
        _coilMat = UnlitMat("Coil", CoilReady);

        Root = new GameObject("ShipTurret");
        // Parenting with worldPositionStays false keeps the new local values, so Art.Scale applies
        // relative to the ship.
        Root.transform.SetParent(sor.elevatorTransform, false);
        Root.transform.localScale = Vector3.one * Art.Scale;

        // Bolt-down base, then a yaw column, then the head that pitches. The spotlight lens hangs
        // off the head so it points where the mouse points.
        Part("Base", Root.transform, Vector3.zero, body);
        // The yaw column sits at BaseTop and the head at Axle above it, so the head pivot is at
        // BaseTop + Axle in Root space, which matches HeadPivot.
        _yaw = Part("Yaw", Root.transform, new Vector3(0f, Art.BaseTop, 0f), body);
        _head = Part("Head", _yaw, new Vector3(0f, Art.Axle, 0f), body);
        Part("Lens", _head, Vector3.zero, _lensMat);
        Part("Coil", _head, Vector3.zero, _coilMat);

        FlashlightItem pro = Flashlights.Pro();
        if (pro != null && pro.flashlightBulb != null)
        {
            GameObject bulb = Object.Instantiate(pro.flashlightBulb.gameObject, _head, false);
            bulb.name = "Spotlight";
            bulb.transform.localPosition = Art.LensFront + new Vector3(0f, 0f, 0.03f);
            bulb.transform.localRotation = Quaternion.identity;
            bulb.transform.localScale = Vector3.one / Art.Scale;   // keep the beam to world scale
            _beam = bulb.GetComponent<Light>();
            _beamCandela = pro.flashlightBulb.intensity;
            ApplyBeam();
            // The beam starts off. Tick enables it once the state's Light value differs from
            // _lightShown.
            _beam.enabled = false;
        }
        else Plugin.Log.LogWarning("Ship Turret: no flashlight to copy the spotlight from; the turret has no beam.");

        // A 3D source on the head, with linear falloff between 4 and 45 units and no doppler
        // shift.
        _audio = _head.gameObject.AddComponent<AudioSource>();
        _audio.spatialBlend = 1f;
        _audio.rolloffMode = AudioRolloffMode.Linear;
        _audio.minDistance = 4f;
        _audio.maxDistance = 45f;
        _audio.playOnAwake = false;
        _audio.dopplerLevel = 0f;

        // Starting the smoothed angles at the host's pose stops the head swinging in from zero on
        // the first Tick. The reset of _operatorShown means no sleep cue plays at build time.
        _yawNow = Host.State.Yaw;
        _pitchNow = Host.State.Pitch;
        _lightShown = false;
        _operatorShown = ulong.MaxValue;
        Plugin.Debug("built");
    }

    /// <summary>
    /// When the mesh is missing the empty child is still returned, so the yaw and head pivots exist
    /// even without art.
    /// </summary>
    private static Transform Part(string mesh, Transform parent, Vector3 at, Material mat)
    {
        GameObject go = new(mesh);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        if (!Art.Meshes.TryGetValue(mesh, out Mesh m)) return go.transform;
        go.AddComponent<MeshFilter>().sharedMesh = m;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.On;
        return go.transform;
    }

    /// <summary>The beam length and strength. The part itself is unchanged flashlight art.</summary>
    internal static void ApplyBeam()
    {
        // Does nothing until a beam exists. Range and intensity are written both to the HDRP light
        // data and to the plain Light, so the two agree.
        if (_beam == null) return;
        float range = Net.LightRange;
        HDAdditionalLightData hd = _beam.GetComponent<HDAdditionalLightData>();
        if (hd != null)
        {
            hd.spotLightShape = SpotLightShape.Cone;
            hd.SetSpotAngle(36f, 40f);
            hd.lightUnit = LightUnit.Candela;
            hd.intensity = _beamCandela * 6f;
            hd.range = range;
            hd.color = LensOn;
            hd.volumetricDimmer = 0.6f;
        }
        _beam.spotAngle = 36f;
        _beam.range = range;
        _beam.intensity = _beamCandela * 6f;
        _beam.color = LensOn;
    }

    /// <summary>Find a roof spot: raycast down over the ship and take the hit with the greatest height minus
    /// a penalty for being far off to one side, and only on a horizontal patch of deck or mesh with
    /// nothing overhead.</summary>
    private static void Place(GameObject hull)
    {
        // Needs Root, so only call it once the turret is built. The hull is recorded before the
        // search, so a failed search is not repeated until the hull changes.
        StartOfRound sor = StartOfRound.Instance;
        Transform ship = sor.elevatorTransform;
        _hullAt = hull;
        _hullKnown = true;

        // Bounds come from the visible renderers of the hull, or of the ship when there is no
        // hull. The turret's own parts and grabbable items are left out.
        List<MeshRenderer> rs = (hull ? hull.transform : ship)
            .GetComponentsInChildren<MeshRenderer>(false)
            .Where(r => r.enabled && !r.transform.IsChildOf(Root.transform)
             && r.GetComponentInParent<GrabbableObject>() == null)
            .ToList();
        // Only hits on the ship or the hull count as roof.
        bool Mine(Transform t) => t.IsChildOf(ship) || (hull != null && t.IsChildOf(hull.transform));
        // With nothing to measure, the turret goes 4 units above the ship origin in ship space.
        if (rs.Count == 0) { Root.transform.localPosition = Vector3.up * 4f; return; }

        Bounds b = rs[0].bounds;
        foreach (MeshRenderer m in rs) b.Encapsulate(m.bounds);
        Vector3 c = b.center;

        Vector3 spot = Vector3.zero;
        float score = float.MinValue;
        const float clearance = Art.SweepRadius;
        const float headroom = Art.Height * Art.Scale;    // the turret's height at its scale
        int layers = sor.collidersAndRoomMaskAndDefault;
        // Samples a 25 by 13 grid at cell centres. For example, ix = 0 sits at 0.5/25, which is 2%
        // across the bounds.
        for (int ix = 0; ix < 25; ix++)
        for (int iz = 0; iz < 13; iz++)
        {
            float x = Mathf.Lerp(b.min.x, b.max.x, (ix + 0.5f) / 25f);
            float z = Mathf.Lerp(b.min.z, b.max.z, (iz + 0.5f) / 13f);
            // Gives the 25 samples to whichever horizontal axis is longer.
            if (b.size.z > b.size.x) { x = Mathf.Lerp(b.min.x, b.max.x, (iz + 0.5f) / 13f); z = Mathf.Lerp(b.min.z, b.max.z, (ix + 0.5f) / 25f); }
            // Starts 2 above the top of the bounds, and a length of size.y + 4 reaches 2 below the
            // bottom.
            if (!Physics.Raycast(new Vector3(x, b.max.y + 2f, z), Vector3.down, out RaycastHit hit,
                    b.size.y + 4f, layers, QueryTriggerInteraction.Ignore)) continue;
            // A normal.y below 0.9 rejects surfaces tilted more than about 25.8 degrees.
            if (!Mine(hit.collider.transform) || hit.normal.y < 0.9f) continue;
            // Four rays offset by SweepRadius must all hit within 0.06 of the centre height,
            // otherwise the spot is too near an edge or a step.
            bool flat = true;
            foreach (Vector3 off in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                if (!Physics.Raycast(new Vector3(x, b.max.y + 2f, z) + off * clearance, Vector3.down,
                        out RaycastHit rh, b.size.y + 4f, layers, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(rh.point.y - hit.point.y) > 0.06f) { flat = false; break; }
            if (!flat) continue;
            // Skips any spot with a collider above it within the turret's height.
            if (Physics.Raycast(hit.point + Vector3.up * 0.05f, Vector3.up, headroom,
                    layers, QueryTriggerInteraction.Ignore)) continue;
            // Each unit of height is worth 2, and each unit from the centre costs 0.3. A hit at y
            // = 5 that is 3 off centre scores 10 - 0.9 = 9.1. A hit at y = 5.2 that is 10 off
            // centre scores 10.4 - 3 = 7.4, so the first one wins.
            float s = hit.point.y * 2f - new Vector2(x - c.x, z - c.z).magnitude * 0.3f;
            if (s > score) { score = s; spot = hit.point; }
        }
        // If no sample passed every test, the turret falls back to the centre of the top face of
        // the bounds.
        if (score == float.MinValue)
        {
            spot = new Vector3(c.x, b.max.y, c.z);
            Plugin.Log.LogWarning("Ship Turret: found no flat roof with room; the turret sits on top of the ship's bounds.");
        }
        // The position is set in world space, but the rotation is local, so the turret stays
        // aligned with the ship.
        Root.transform.position = spot;
        Root.transform.localRotation = Quaternion.identity;
        Plugin.Debug($"roof spot {ship.InverseTransformPoint(spot)} (ship local), hull {(hull ? hull.name : "vanilla")}");
    }

    /// <summary>Where the head pivots, in world space.</summary>
    private static Vector3 HeadPivot => Root.transform.TransformPoint(new Vector3(0f, Art.BaseTop + Art.Axle, 0f));

    /// <summary>
    /// Yaw is applied about Y first, then pitch about the local X axis. Pitch is negated so that a
    /// positive pitch tilts the head up. Tick uses the same order.
    /// </summary>
    private static Quaternion HeadRot(float yaw, float pitch) =>
        Root.transform.rotation * Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-pitch, 0f, 0f);

    /// <summary>The muzzle origin and a forward direction for a given head pose.</summary>
    internal static void Ray(float yaw, float pitch, out Vector3 muzzle, out Vector3 dir)
    {
        Quaternion q = HeadRot(yaw, pitch);
        // The rotation carries no scale, so the muzzle offset is scaled by hand. HeadPivot gets
        // its scale from TransformPoint instead.
        muzzle = HeadPivot + q * (Art.Muzzle * Art.Scale);
        dir = q * Vector3.forward;
    }

    internal static Vector3 LensWorld(float yaw, float pitch) => HeadPivot + HeadRot(yaw, pitch) * (Art.LensFront * Art.Scale);

    /// <summary>
    /// Inverts HeadRot. A target at local offset (1, 1, 0) from the pivot gives yaw atan2(1, 0) =
    /// 90 and pitch atan2(1, 1) = 45, which is then clamped to the host's limits. Repeat keeps yaw
    /// in [0, 360).
    /// </summary>
    internal static void AimAt(Vector3 target, out float yaw, out float pitch)
    {
        Vector3 local = Quaternion.Inverse(Root.transform.rotation) * (target - HeadPivot);
        yaw = Mathf.Repeat(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, 360f);
        pitch = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, Host.PitchMin, Host.PitchMax);
    }

    internal static Transform Head => _head;

    /// <summary>Our own view of the angles is used for the animation only while we are at the
    /// viewpiece, so the head follows the aim without waiting on the host; otherwise the whole
    /// thing comes out of the host's state.</summary>
    internal static void Tick()
    {
        // Needs a built turret, because _yaw and _head are used without checks.
        TurretState s = Host.State;
        float yaw = s.Yaw, pitch = s.Pitch;
        if (View.Open) { yaw = View.Yaw; pitch = View.Pitch; }
        // Frame-rate independent smoothing. At 60 fps, t = 1 - e^(-0.233), about 0.21 of the
        // remaining gap per frame.
        float t = 1f - Mathf.Exp(-14f * Time.deltaTime);
        // With the view open the pose snaps to the aim. Otherwise yaw eases along the shortest way
        // round through DeltaAngle, and pitch uses a plain lerp.
        _yawNow = View.Open ? yaw : _yawNow + Mathf.DeltaAngle(_yawNow, yaw) * t;
        _pitchNow = View.Open ? pitch : Mathf.Lerp(_pitchNow, pitch, t);
        _yaw.localRotation = Quaternion.Euler(0f, _yawNow, 0f);
        _head.localRotation = Quaternion.Euler(-_pitchNow, 0f, 0f);

        // The click plays on both switching on and switching off.
        if (s.Light != _lightShown)
        {
            _lightShown = s.Light;
            if (_beam != null) _beam.enabled = s.Light;
            Play(Sounds.Click, 0.8f);
        }
        // Wake plays whenever a new operator appears, including a change from one operator to
        // another. Sleep plays only when an operator leaves and none takes over.
        if (s.Operator != _operatorShown)
        {
            if (s.Operator != ulong.MaxValue) Play(Sounds.Wake, 0.6f);
            else if (_operatorShown != ulong.MaxValue) Play(Sounds.Sleep, 0.6f);
            _operatorShown = s.Operator;
        }
        if (_lensMat != null) SetUnlit(_lensMat, s.Light ? LensOn * 1.6f : LensOff);
        if (_coilMat != null)
        {
            // While overheated, the coil pulses between 60% and 100% of the way to hot, with a 2/3
            // second cycle. Otherwise the squared recharge fades it from cold to ready, and heat
            // pushes it up to 80% toward hot. At Heat 50 that is 40%.
            float heat = s.Heat / 100f;
            Color c = s.Overheated
                ? Color.Lerp(CoilCold, CoilHot, 0.6f + 0.4f * Mathf.PingPong(Time.time * 3f, 1f))
                : Color.Lerp(Color.Lerp(CoilCold, CoilReady, s.Recharge * s.Recharge), CoilHot, heat * 0.8f);
            SetUnlit(_coilMat, c * 1.4f);
        }
    }

    internal static void Play(AudioClip clip, float vol)
    {
        if (clip == null || _audio == null) return;
        // Scaled by the configured volume.
        _audio.PlayOneShot(clip, vol * Plugin.Volume.Value);
    }

    internal static void Zap(Vector3 end, bool hit)
    {
        if (!Built) return;
        // Uses the smoothed angles so the arc leaves the muzzle where the head is drawn. The
        // coroutine runs on Runner because a static class cannot host one.
        Ray(_yawNow, _pitchNow, out Vector3 a, out Vector3 _);
        Play(Sounds.Zap, 1f);
        Runner.Instance.StartCoroutine(Arc(a, end, hit));
    }

    /// <summary>A line from the muzzle to the point it hit, that jags for a moment and goes out.</summary>
    private static IEnumerator Arc(Vector3 a, Vector3 b, bool hit)
    {
        GameObject root = new("ShipTurret.Arc");
        const float dur = 0.32f;
        List<LineRenderer> lines = new();
        List<Material> mats = new();
        // One wide bright core line and two thinner blue lines, each with 18 points.
        for (int k = 0; k < 3; k++)
        {
            GameObject go = new("Bolt" + k);
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = ArcMaterial(k == 0 ? new Color(0.85f, 0.95f, 1f) : new Color(0.35f, 0.65f, 1f));
            mats.Add(lr.sharedMaterial);
            lr.widthMultiplier = k == 0 ? 0.07f : 0.035f;
            lr.positionCount = 18;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lines.Add(lr);
        }
        GameObject fl = new("Flash");
        fl.transform.SetParent(root.transform, false);
        fl.transform.position = b;
        Light pl = fl.AddComponent<Light>();
        pl.type = LightType.Point;
        HDAdditionalLightData fhd = fl.AddComponent<HDAdditionalLightData>();
        fhd.lightUnit = LightUnit.Lumen;
        fhd.intensity = hit ? 9000f : 4000f;
        fhd.range = 9f;
        fhd.color = new Color(0.55f, 0.75f, 1f);

        // The lines are jagged again every 0.035 s. Width shrinks by 3.5% per frame. The flash
        // falls with the square of the time left, so at half time it is at 25%.
        float t = 0f, next = 0f;
        while (t < dur && root != null)
        {
            if (t >= next) { next = t + 0.035f; for (int k = 0; k < lines.Count; k++) Jag(lines[k], a, b, k == 0 ? 0.35f : 0.6f); }
            float f = 1f - t / dur;
            foreach (LineRenderer lr in lines) lr.widthMultiplier *= 0.965f;
            if (fhd != null) fhd.intensity = (hit ? 9000f : 4000f) * f * f;
            t += Time.deltaTime;
            yield return null;
        }
        if (root != null) Object.Destroy(root);
        // The bolts' material copies outlive the root, so they are freed here too.
        foreach (Material m in mats) if (m != null) Object.Destroy(m);
    }

    /// <summary>
    /// A sine envelope keeps both ends on a and b. span limits the jitter on short arcs: a 5-unit
    /// arc gives span 0.5, so the core moves at most 0.175 along each side axis.
    /// </summary>
    private static void Jag(LineRenderer lr, Vector3 a, Vector3 b, float amp)
    {
        int n = lr.positionCount;
        Vector3 fwd = b - a;
        Vector3 side = Vector3.Cross(fwd.normalized, Vector3.up);
        // A nearly vertical bolt makes the cross product with up almost zero, so a fixed axis is
        // used instead.
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        side.Normalize();
        Vector3 up = Vector3.Cross(side, fwd.normalized);
        float span = Mathf.Min(1f, fwd.magnitude / 10f);
        for (int k = 0; k < n; k++)
        {
            float f = k / (float)(n - 1);
            float fade = Mathf.Sin(f * Mathf.PI);     // pinned at both ends
            lr.SetPosition(k, a + fwd * f + (side * Random.Range(-1f, 1f) + up * Random.Range(-1f, 1f)) * amp * span * fade);
        }
    }

    /// <summary>
    /// A template that is set up once. Each call hands back a tinted copy, which Arc destroys
    /// itself.
    /// </summary>
    private static Material _arcMat;
    private static Material ArcMaterial(Color c)
    {
        if (_arcMat == null)
        {
            Shader sh = Shader.Find("HDRP/Unlit");
            // Returns null when the shader is missing. Arc then holds null entries, and its
            // cleanup loop skips them.
            if (sh == null) return null;
            _arcMat = new Material(sh) { name = "ShipTurret.Arc" };
            // Makes the material transparent, without depth writes and double-sided.
            // ValidateMaterial then updates the keywords and passes to match these values.
            _arcMat.SetFloat("_SurfaceType", 1f);
            _arcMat.SetFloat("_BlendMode", 1f);
            _arcMat.SetFloat("_ZWrite", 0f);
            _arcMat.SetFloat("_CullMode", (float)CullMode.Off);
            _arcMat.SetFloat("_CullModeForward", (float)CullMode.Off);
            _arcMat.SetFloat("_DoubleSidedEnable", 1f);
            try { HDMaterial.ValidateMaterial(_arcMat); } catch (System.Exception e) { Plugin.Debug("arc material: " + e.Message); }
        }
        Material m = new(_arcMat);
        SetUnlit(m, c * 3f);
        return m;
    }

    /// <summary>
    /// Tries the map screen's other materials first, then any HDRP/Lit material on the ship, then a
    /// new HDRP/Lit material. It can still return null.
    /// </summary>
    private static Material LitSource(StartOfRound sor)
    {
        // Prefer a Lit material from the map screen's mesh, skipping the screen material itself.
        if (sor.mapScreen != null && sor.mapScreen.mesh != null)
        {
            Material[] ms = sor.mapScreen.mesh.sharedMaterials;
            // The extra Unlit test is needed because "HDRP/Unlit" also contains "Lit".
            Material fromMap = ms.Where((Material x, int i) => i != sor.mapScreen.materialIndex
                && x != null && x.shader != null && x.shader.name.Contains("Lit") && !x.shader.name.Contains("Unlit"))
                .FirstOrDefault();
            if (fromMap != null) return fromMap;
        }
        Material m = sor.elevatorTransform.GetComponentsInChildren<MeshRenderer>(true)
            .Select(r => r.sharedMaterial).FirstOrDefault(x => x != null && x.shader != null
                && x.shader.name == "HDRP/Lit");
        if (m != null) return m;
        Shader sh = Shader.Find("HDRP/Lit");
        return sh != null ? new Material(sh) : null;
    }

    private static Material Mat(Material src, string name, Texture tex)
    {
        // A null source falls back to the built-in Standard shader.
        Material m = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
        m.name = "ShipTurret." + name;
        // The Lit source brings in normal/mask maps and emission; this mesh has none of those,
        // and left on, a zeroed emission slot or a normal map sets the look. Switch everything
        // off so the base colour map alone gives the paint.
        foreach (string kw in new[] { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_DETAIL_MAP",
                                      "_EMISSIVE_COLOR_MAP", "_BENTNORMALMAP", "_HEIGHTMAP" }) m.DisableKeyword(kw);
        foreach (string t in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap",
                                     "_BentNormalMap", "_HeightMap" })
            if (m.HasProperty(t)) m.SetTexture(t, null);
        // Black emission and a white base colour let the palette texture show in its own colours.
        // Each property is guarded by HasProperty, so HDRP names and built-in names can both be
        // set.
        if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.25f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
        if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        return m;
    }

    /// <summary>
    /// Returns null when HDRP/Unlit cannot be found. SetUnlit and Tick both tolerate a null
    /// material.
    /// </summary>
    private static Material UnlitMat(string name, Color c)
    {
        Shader sh = Shader.Find("HDRP/Unlit");
        if (sh == null) return null;
        Material m = new(sh) { name = "ShipTurret." + name };
        try { HDMaterial.ValidateMaterial(m); } catch (System.Exception e) { Plugin.Debug("unlit material: " + e.Message); }
        SetUnlit(m, c);
        return m;
    }

    /// <summary>HDRP Unlit colours are written out in gamma space.</summary>
    private static void SetUnlit(Material m, Color c)
    {
        // The clamp makes the boosts of 1.6, 1.4 and 3 saturate instead of going over 1. For
        // example, LensOn * 1.6 = (1.6, 1.49, 1.25), which becomes pure white.
        if (m == null) return;
        m.SetColor("_UnlitColor", new Color(
            Mathf.LinearToGammaSpace(Mathf.Clamp01(c.r)),
            Mathf.LinearToGammaSpace(Mathf.Clamp01(c.g)),
            Mathf.LinearToGammaSpace(Mathf.Clamp01(c.b)), 1f));
    }
}
