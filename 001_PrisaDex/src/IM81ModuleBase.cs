/*
 * Common contract for every M81 module driver: identity, a raw status integer, change
 * notification, a disconnection event, and text command I/O through Write, Read and the Query
 * overloads.
 */
using System;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    public interface IM81ModuleBase : IDriver, INotifyPropertyChanged
    {
        event EventHandler DisconnectionComplete;

        string ModuleName { get; set; }

        string Model { get; }

        string SerialNumber { get; }

        string HardwareVersion { get; }

        int OperationStatusRaw { get; }


        void Write(string command);

        string Read();

        string Query(string query);

        /// <summary>
        /// Same as the plain Query, with a timeout in milliseconds for this one call.
        /// </summary>
        string Query(string query, int timeoutOverrideInMilliseconds);

        T Query<T>(string fmt, params object[] args);
    }
}
