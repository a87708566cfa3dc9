/*
 * What callers need of a boost: whether one is active, and restoring with progress.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Ixtelin.Kel.Services.Core
{
    public interface IGameBoostService
    {
        event EventHandler<ProgressChangedEventArgs> BoostProgressChanged;

        bool CheckIsBoosted();

        Task RestoreAsync();
    }
}
