using System;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's file-choose page.
    /// </summary>
    public class Page_NewPCFileChoose : Page_Base
    {
        private static Page_NewPCFileChoose instance;

        public static Page_NewPCFileChoose Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCFileChoose();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCFileChoose()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public void ChooseFinish()
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void GetFileList(FileList_Item item)
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void SelectFile(FileList_Item item)
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void SelectedFilesSizeRequest()
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void SelectedSettingsSizeRequest()
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void SpeedTestRequest()
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void TransferTotalSizeRequest()
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void CheckSpace()
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void Scan()
        {
            ViewModelLocator.NewPCTransferEx.ScanCommand.Execute(null);
        }
    }
}
