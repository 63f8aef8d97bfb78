/*
 * Declares a download service whose only member, Add, takes no arguments and returns nothing.
 */
using BelraVel.Models;
using System.Net.Http;

namespace BelraVel
{
    public interface IDownloadService
    {
        void Add();
    }
}
