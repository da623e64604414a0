namespace ObroVia.Events
{
    /// <summary>
    /// Evénement de message de sauvegarde, enregistré dans le conteneur par ObroViaModule.
    /// </summary>
    public class MessageSaveEvent
    {
    }
}
