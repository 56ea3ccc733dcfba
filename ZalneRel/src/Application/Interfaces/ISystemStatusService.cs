using ZalneRel.Application.Contracts.System;

namespace ZalneRel.Application.Interfaces;

public interface ISystemStatusService
{
    /// <summary>
    /// Synchronous; returns all the dashboard texts in one object.
    /// </summary>
    SystemStatusDto GetSystemStatus();
}
