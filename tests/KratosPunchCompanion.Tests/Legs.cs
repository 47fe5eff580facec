using Il2CppSLZ.Marrow;
using UnityEngine;

namespace KratosPunchCompanion.Tests;

/// <summary>
/// The legs of a player's physics rig: feet and knee bodies of 60 kg each (the rig's own bodies),
/// the feet joint on the feet driving the knee by slerp, the knee-pelvis joint on the knee with its
/// servo, and the torso's pelvis.
/// </summary>
internal sealed class Legs
{
    public readonly Rigidbody Feet, Knee;
    public readonly ConfigurableJoint FeetJoint, KneeJoint;
    public readonly Servo Servo;

    public Legs(PlayerRig player)
    {
        var physics = player.Physics;
        physics.torso = Build.Component<PhysTorso>("Torso", physics.transform);
        physics.torso.rbPelvis = Build.Component<Rigidbody>("Pelvis", physics.torso.transform);
        Knee = physics.rbKnee = Build.Component<Rigidbody>("Knee", physics.transform);
        Feet = physics.rbFeet = Build.Component<Rigidbody>("Feet", Knee.transform);
        Feet.mass = Knee.mass = 60f;
        physics.selfRbs.Add(Feet);
        physics.selfRbs.Add(Knee);

        FeetJoint = physics._feetKneeJoint = Feet.gameObject.AddComponent<ConfigurableJoint>();
        FeetJoint.connectedBody = Knee;
        FeetJoint.rotationDriveMode = RotationDriveMode.Slerp;
        FeetJoint.slerpDrive = new JointDrive { maximumForce = 350f };

        KneeJoint = physics._kneePelJoint = physics.kneePelvisJoint = Knee.gameObject.AddComponent<ConfigurableJoint>();
        KneeJoint.connectedBody = physics.torso.rbPelvis;
        KneeJoint.xDrive = new JointDrive { maximumForce = 5000f };
        KneeJoint.zDrive = new JointDrive { maximumForce = 6000f };
        Servo = physics._kneePelServo = Knee.gameObject.AddComponent<Servo>();
        Servo.joint = KneeJoint;
        Servo.SetYDriveBase(1000f, 100f, 8000f);
    }
}
