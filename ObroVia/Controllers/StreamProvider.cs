using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ObroVia.Controllers
{
    /// <summary>
    /// Lecture d'un envoi multipart/form-data : les fichiers sont enregistrés sous leur nom d'origine
    /// et les champs du formulaire sont rangés par nom dans PersonnalParameter.
    /// </summary>
    public class StreamProvider : MultipartFormDataStreamProvider
    {
        /// <summary>
        /// Constructeur de StreamProvider.
        /// </summary>
        /// <param name="rootPath">Dossier où les fichiers reçus sont enregistrés.</param>
        public StreamProvider(string rootPath) : base(rootPath)
        {
        }

        /// <summary>
        /// Champs du formulaire par nom.
        /// </summary>
        public Dictionary<string, string> PersonnalParameter { get; } = new Dictionary<string, string>();

        public override string GetLocalFileName(HttpContentHeaders headers)
        {
            return Path.GetFileName(headers.ContentDisposition.FileName.Trim('"'));
        }

        public override async Task ExecutePostProcessingAsync()
        {
            await base.ExecutePostProcessingAsync();
            foreach (string key in FormData)
            {
                PersonnalParameter[key] = FormData[key];
            }
        }
    }
}
