using System;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>CLSCTX (wtypesbase.h): the execution context of IMMDevice::Activate.</summary>
[Flags]
internal enum ClsCtx : uint
{
    /// <summary>CLSCTX_ALL = INPROC_SERVER | INPROC_HANDLER | LOCAL_SERVER | REMOTE_SERVER.</summary>
    All = 0x17
}
