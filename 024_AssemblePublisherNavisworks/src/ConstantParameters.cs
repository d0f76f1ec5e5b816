namespace Assemble.Publisher.Navisworks
{
    /// <summary>
    /// Ribbon command ids: the [Command] ids of CustomRibbonCommandHandler and the button ids of AssemblePublisher.xaml.
    /// </summary>
    public static class ConstantParameters
    {
        public const string PublishCommand = "ID_Button_Publish";
        public const string HelpCommand = "ID_Button_Help";
        public const string AboutCommand = "ID_Button_About";
    }
}
