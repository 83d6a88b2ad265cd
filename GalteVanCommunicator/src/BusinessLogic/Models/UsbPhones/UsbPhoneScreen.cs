namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

/// <summary>
/// Screen a USB phone is told to show.
/// </summary>
public enum UsbPhoneScreen
{
    NoChange,
    Idle,
    Home,
    ReadyToCall,
    OutgoingCall,
    IncomingCall,
    Call,
    HoldCall,
    EndCall,
    Schematics01,
    Schematics02
}
