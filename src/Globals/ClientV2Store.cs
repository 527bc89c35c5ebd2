namespace Renmenia.Globals
{
    // Where ClientV2Session keeps its device credentials; WindowsClientV2Store is the real one.
    interface IClientV2Store
    {
        ClientV2State Load();
        void Save(ClientV2State state);
    }
}
