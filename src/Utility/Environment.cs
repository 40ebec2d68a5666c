namespace Utility
{
    /// <summary>
    /// The server environment the client talks to. Callers name it in several spellings; each
    /// spelling is a member here.
    /// </summary>
    public enum Environment
    {
        Local,
        Debug,
        Dev,
        DEV,
        Develop,
        Developer,
        Development,
        Development_0,
        DevServer,
        AWS_DEV,
        Test,
        TEST,
        Testing,
        TestingUS,
        TestingEU,
        QA,
        Qa,
        Quality,
        QaServer,
        BackendQA,
        AWS_QA,
        StablePreQA,
        Alpha,
        AlphaTestClient,
        Beta,
        Staging,
        PreProduction,
        Master01,
        Save01,
        External,
        Version,
        Other,
        Release,
        Prd,
        PROD,
        Prod,
        Product,
        Production,
        PrdServer,
        AWS_PRD,
        Formal,
        Online,
        Live
    }
}
