/*
 * Disposable store for terminal settings: Initialize prepares the database, and settings are saved
 * and read back as a single TerminalSetting.
 */
using System;
using Brarovo.Front.Api.DigitalSignage.Storage.Contracts.Entities;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public interface IDataContext : IDisposable
    {
        /// <summary>
        /// инициализация базы данных
        /// </summary>
        void Initialize();

        void SaveSettings(TerminalSetting settings);

        TerminalSetting GetSettings();
    }
}
