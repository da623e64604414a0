using System;

namespace ObroVia.Tools.WPF
{
    /// <summary>
    /// Classe parente simplifiant la gestion des commandes de BDKapp.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// The parameter of this command.
        /// </summary>
        public object Parameter { get; set; }
    }

    /// <summary>
    /// Classe annexe pour les commandes pouvant être annulé par l'utilisateur.
    /// </summary>
    /// <seealso cref="ObroVia.Tools.WPF.CommandEventArgs" />
    public class CancelCommandEventArgs : CommandEventArgs
    {
        /// <summary>
        /// Cancel this command ?
        /// </summary>
        public bool Cancel { get; set; }
    }
}
