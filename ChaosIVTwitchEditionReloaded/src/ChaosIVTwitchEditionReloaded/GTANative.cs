/*
 * Wraps GTA IV native calls for a camera shake, a drunk ragdoll on a ped, on-screen text and a
 * point ahead of a ped. Each static method holds no state and passes its arguments to
 * Function.Call by the native's name.
 */
using GTA;
using GTA.Native;
using NativeUI;


namespace ChaosIVTwitchEditionReloaded
{
    class GTANative
    {
        public static void SetCamComponentShake(Camera c, CameraShakeType shakeType, CameraShakeBehaviour shakeBehaviour,
            int shakeDuration, float shakeAmplitude, float shakeFrequency, float unknown1)
        {
            // The shake enums are cast to int for the native call, and unknown1 is passed on
            // unchanged.
            Function.Call("SET_CAM_COMPONENT_SHAKE", c, (int)shakeType, (int)shakeBehaviour, 
                shakeDuration, shakeAmplitude, shakeFrequency, unknown1);
        }


        public static void SetPedIsDrunk(Ped ped, int time)
        {
            Function.Call("SET_PED_IS_DRUNK", ped, true);
            // Ragdolls the ped for the given time before the motion message below is applied.
            Function.Call("SWITCH_PED_TO_RAGDOLL", ped, 0, time, true, true, true, false);

            // Starts a message that the calls below fill by numeric parameter id and that
            // SEND_NM_MESSAGE delivers to the ped. The create, set and send calls should stay in
            // this order.
            Function.Call("CREATE_NM_MESSAGE", true, 79);

            Function.Call("SET_NM_MESSAGE_FLOAT", 89, 8.7);
            Function.Call("SET_NM_MESSAGE_FLOAT", 98, 0.6);

            Function.Call("SET_NM_MESSAGE_FLOAT", 81, 8.4);
            Function.Call("SET_NM_MESSAGE_FLOAT", 82, 0.7);

            Function.Call("SET_NM_MESSAGE_INT", 85, 65535);
            Function.Call("SET_NM_MESSAGE_BOOL", 95, true);

            Function.Call("SET_NM_MESSAGE_FLOAT", 101, 0.8);

            Function.Call("SET_NM_MESSAGE_FLOAT", 102, 999.0);

            Function.Call("SET_NM_MESSAGE_FLOAT", 84, 1.4);
            Function.Call("SET_NM_MESSAGE_FLOAT", 83, 1.95);

            Function.Call("SET_NM_MESSAGE_FLOAT", 94, 1.0);

            Function.Call("SET_NM_MESSAGE_FLOAT", 110, 0.0);
            Function.Call("SET_NM_MESSAGE_FLOAT", 111, 0.1);
            Function.Call("SET_NM_MESSAGE_FLOAT", 112, 0.1);

            Function.Call("SET_NM_MESSAGE_FLOAT", 108, 0.0);
            Function.Call("SET_NM_MESSAGE_FLOAT", 113, 0.6);
            Function.Call("SET_NM_MESSAGE_FLOAT", 109, 0.2);

            Function.Call("SET_NM_MESSAGE_FLOAT", 91, 0.1);
            Function.Call("SET_NM_MESSAGE_FLOAT", 93, 0.1);

            Function.Call("SET_NM_MESSAGE_FLOAT", 106, -0.3);

            Function.Call("SEND_NM_MESSAGE", ped);

            // Only the local player's character gets ragdoll control.
            if (ped == Game.LocalPlayer.Character)
                Game.LocalPlayer.CanControlRagdoll = true;
        }

        public static void ShowMessage(string text, int time = 1000)
        {
            // Shows the literal text at once for time, which defaults to 1000.
            Function.Call("PRINT_STRING_WITH_LITERAL_STRING_NOW", "STRING", text, time, true);
        }

        public static Vector3 GetPositionInFrontOfPed(Ped ped, float onFootMultiplier = 3f, float inVehicleMultiplier = 5f)
        {
            if (ped.Exists())
            {
                // A ped in a vehicle uses the vehicle's position and direction. For example,
                // position (0,0,0), direction (0,1,0) and multiplier 5 give (0,5,0).
                if (ped.isInVehicle())
                    return Vector3.Add(ped.CurrentVehicle.Position, Vector3.Multiply(ped.CurrentVehicle.Direction, inVehicleMultiplier));
                else
                    return Vector3.Add(ped.Position, Vector3.Multiply(ped.Direction, onFootMultiplier));
            }
            // A ped that doesn't exist yields the zero vector, the same value as the world origin.
            return new Vector3();
        }
    }


}
