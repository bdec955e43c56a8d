// Tests redirect %APPDATA% (XDG_CONFIG_HOME) for the whole process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
