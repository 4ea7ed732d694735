// Stand-in for the game's camera effects: post-processing overrides, zoom overrides and camera shake; each holds its values for its time.
using UnityEngine;

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public float lensDistortion;
    public float lensDistortionTimer;
    public Color vignetteColor = Color.black;
    public float vignetteIntensity;
    public float vignetteSmoothness;
    public float vignetteTimer;
    public float saturation;
    public float saturationTimer;
    public GameObject overrideOwner;

    void Awake() => Instance = this;

    public void LensDistortionOverride(float amount, float introSpeed, float outroSpeed, float time, GameObject obj)
    {
        lensDistortion = amount;
        lensDistortionTimer = time;
        overrideOwner = obj;
    }

    public void VignetteOverride(Color color, float intensity, float smoothness, float introSpeed, float outroSpeed, float time, GameObject obj, int priority = 0)
    {
        vignetteColor = color;
        vignetteIntensity = intensity;
        vignetteSmoothness = smoothness;
        vignetteTimer = time;
        overrideOwner = obj;
    }

    public void SaturationOverride(float amount, float introSpeed, float outroSpeed, float time, GameObject obj, int priority = 0)
    {
        saturation = amount;
        saturationTimer = time;
        overrideOwner = obj;
    }

    void Update()
    {
        if (lensDistortionTimer > 0f && (lensDistortionTimer -= Time.deltaTime) <= 0f)
        {
            lensDistortion = 0f;
        }
        if (vignetteTimer > 0f && (vignetteTimer -= Time.deltaTime) <= 0f)
        {
            (vignetteColor, vignetteIntensity, vignetteSmoothness) = (Color.black, 0f, 0f);
        }
        if (saturationTimer > 0f && (saturationTimer -= Time.deltaTime) <= 0f)
        {
            saturation = 0f;
        }
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float playerZoomDefault = 70f;
    public float zoomCurrent = 70f;
    public float overrideZoom;
    public float overrideZoomTimer;
    public int overrideZoomPriority;
    public GameObject overrideZoomOwner;

    void Awake() => Instance = this;

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        if (overrideZoomTimer > 0f && priority < overrideZoomPriority)
        {
            return;
        }
        (overrideZoom, overrideZoomTimer, overrideZoomPriority, overrideZoomOwner) = (zoom, time, priority, obj);
        zoomCurrent = zoom;
    }

    void Update()
    {
        if (overrideZoomTimer > 0f && (overrideZoomTimer -= Time.deltaTime) <= 0f)
        {
            (overrideZoom, overrideZoomPriority, overrideZoomOwner, zoomCurrent) = (0f, 0, null, playerZoomDefault);
        }
        var camera = GetComponent<Camera>();
        if (camera != null)
        {
            camera.fieldOfView = zoomCurrent;
        }
    }
}

public class CameraShake : MonoBehaviour
{
    public float strength;
    public float timer;

    public void Shake(float _strength, float _time)
    {
        if (_strength >= strength || timer <= 0f)
        {
            (strength, timer) = (_strength, _time);
        }
    }

    // Full strength within distanceMin of the camera, none beyond distanceMax.
    public void ShakeDistance(float _strength, float distanceMin, float distanceMax, Vector3 position, float _time)
    {
        var distance = Vector3.Distance(transform.position, position);
        var falloff = 1f - Mathf.Clamp01((distance - distanceMin) / Mathf.Max(0.01f, distanceMax - distanceMin));
        if (falloff > 0f)
        {
            Shake(_strength * falloff, _time);
        }
    }

    void Update()
    {
        if (timer > 0f && (timer -= Time.deltaTime) <= 0f)
        {
            strength = 0f;
        }
    }
}
