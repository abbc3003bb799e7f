// Stand-ins for the game's own types that the bridge and the Portal Peek stand-in use: a networked
// object's data (ZDO), the component that holds it (ZNetView) and the day-night cycle (EnvMan).
using UnityEngine;

// For a portal: its name and the portal it leads to, if any.
public class ZDO
{
    public string m_tag = "";
    public ZDO m_target;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid()
    {
        return m_zdo != null;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    // The time of day: 0 is midnight, 0.5 noon.
    public float m_dayFraction = 0.5f;

    public static bool IsNight()
    {
        return instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f;
    }

    private void Awake()
    {
        instance = this;
    }
}
