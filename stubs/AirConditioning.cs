// Stand-in for the game's own AirConditioning component, the target of the plug-in's placement hook.
// In the game it runs the unit; here its Start only gives the hook a place to run.
public class AirConditioning : UnityEngine.MonoBehaviour
{
    private void Start()
    {
    }
}
