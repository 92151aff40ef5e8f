// Stand-in for the game's environment manager (global namespace): named environments, the
// time of day, and a frame update that applies the current environment through SetEnv.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensity;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    // Stand-in only, set by the host: the fraction of the day (0.5 is noon) and the weather's
    // environment.
    public float m_dayFraction = 0.5f;
    public string m_weatherEnv = "Clear";
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;

    private void Awake() => instance = this;
    public static bool IsNight() => instance != null && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";
    public EnvSetup GetEnv(string name) => m_environments.Find(env => env.m_name == name);

    private void Update()
    {
        float night = IsNight() ? 1f : 0f;
        SetEnv(GetEnv(m_forceEnv.Length > 0 ? m_forceEnv : m_weatherEnv), 1f - night, night, 0f, 0f, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt) => m_currentEnv = env;

    private EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float i) => new EnvSetup
    {
        m_name = a.m_name,
        m_fogDensity = Mathf.Lerp(a.m_fogDensity, b.m_fogDensity, i),
    };
}
