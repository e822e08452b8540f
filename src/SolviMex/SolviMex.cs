using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace SolviMex
{
    #region "用到TByte12常用typedef宣告"

    /// <summary>
    /// TByte12
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte12
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte120常用typedef宣告"

    /// <summary>
    /// TByte120
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte120
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte13常用typedef宣告"

    /// <summary>
    /// TByte13
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte13
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte14常用typedef宣告"

    /// <summary>
    /// TByte14
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte14
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte15常用typedef宣告"

    /// <summary>
    /// TByte15
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte15
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte150常用typedef宣告"

    /// <summary>
    /// TByte150
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte150
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte16常用typedef宣告"

    /// <summary>
    /// TByte16
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte16
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte17常用typedef宣告"

    /// <summary>
    /// TByte17
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte17
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte18常用typedef宣告"

    /// <summary>
    /// TByte18
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte18
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte19常用typedef宣告"

    /// <summary>
    /// TByte19
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte19
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte2常用typedef宣告"

    /// <summary>
    /// TByte2
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte2
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte20常用typedef宣告"

    /// <summary>
    /// TByte20
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte20
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte200常用typedef宣告"

    /// <summary>
    /// TByte200
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte200
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte21常用typedef宣告"

    /// <summary>
    /// TByte21
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte21
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte22常用typedef宣告"

    /// <summary>
    /// TByte22
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte22
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte23常用typedef宣告"

    /// <summary>
    /// TByte23
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte23
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 23)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte24常用typedef宣告"

    /// <summary>
    /// TByte24
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte24
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte25常用typedef宣告"

    /// <summary>
    /// TByte25
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte25
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte256常用typedef宣告"

    /// <summary>
    /// TByte256
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte256
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte26常用typedef宣告"

    /// <summary>
    /// TByte26
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte26
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte27常用typedef宣告"

    /// <summary>
    /// TByte27
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte27
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte28常用typedef宣告"

    /// <summary>
    /// TByte28
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte28
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte29常用typedef宣告"

    /// <summary>
    /// TByte29
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte29
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 29)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte3常用typedef宣告"

    /// <summary>
    /// TByte3
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte3
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte30常用typedef宣告"

    /// <summary>
    /// TByte30
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte30
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte31常用typedef宣告"

    /// <summary>
    /// TByte31
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte31
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte32常用typedef宣告"

    /// <summary>
    /// TByte32
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte32
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte33常用typedef宣告"

    /// <summary>
    /// TByte33
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte33
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte34常用typedef宣告"

    /// <summary>
    /// TByte34
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte34
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 34)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte35常用typedef宣告"

    /// <summary>
    /// TByte35
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte35
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 35)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte36常用typedef宣告"

    /// <summary>
    /// TByte36
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte36
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte37常用typedef宣告"

    /// <summary>
    /// TByte37
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte37
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte38常用typedef宣告"

    /// <summary>
    /// TByte38
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte38
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 38)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte39常用typedef宣告"

    /// <summary>
    /// TByte39
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte39
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 39)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte4常用typedef宣告"

    /// <summary>
    /// TByte4
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte4
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte40常用typedef宣告"

    /// <summary>
    /// TByte40
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte40
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte41常用typedef宣告"

    /// <summary>
    /// TByte41
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte41
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte42常用typedef宣告"

    /// <summary>
    /// TByte42
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte42
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 42)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte43常用typedef宣告"

    /// <summary>
    /// TByte43
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte43
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 43)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte44常用typedef宣告"

    /// <summary>
    /// TByte44
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte44
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 44)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte45常用typedef宣告"

    /// <summary>
    /// TByte45
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte45
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 45)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte46常用typedef宣告"

    /// <summary>
    /// TByte46
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte46
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 46)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte47常用typedef宣告"

    /// <summary>
    /// TByte47
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte47
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 47)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte48常用typedef宣告"

    /// <summary>
    /// TByte48
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte48
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte49常用typedef宣告"

    /// <summary>
    /// TByte49
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte49
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 49)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte5常用typedef宣告"

    /// <summary>
    /// TByte5
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte5
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte50常用typedef宣告"

    /// <summary>
    /// TByte50
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte50
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte52常用typedef宣告"

    /// <summary>
    /// TByte52
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte52
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 52)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte6常用typedef宣告"

    /// <summary>
    /// TByte6
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte6
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte60常用typedef宣告"

    /// <summary>
    /// TByte60
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte60
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte62常用typedef宣告"

    /// <summary>
    /// TByte62
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte62
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 62)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte64常用typedef宣告"

    /// <summary>
    /// TByte64
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte64
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte7常用typedef宣告"

    /// <summary>
    /// TByte7
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte7
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte70常用typedef宣告"

    /// <summary>
    /// TByte70
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte70
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 70)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte74常用typedef宣告"

    /// <summary>
    /// TByte74
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte74
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 74)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte75常用typedef宣告"

    /// <summary>
    /// TByte75
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte75
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 75)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte76常用typedef宣告"

    /// <summary>
    /// TByte76
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte76
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 76)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte78常用typedef宣告"

    /// <summary>
    /// TByte78
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte78
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 78)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte8常用typedef宣告"

    /// <summary>
    /// TByte8
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte8
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte80常用typedef宣告"

    /// <summary>
    /// TByte80
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte80
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte8192常用typedef宣告"

    /// <summary>
    /// TByte8192
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte8192
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8192)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte82常用typedef宣告"

    /// <summary>
    /// TByte82
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte82
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 82)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TByte9常用typedef宣告"

    /// <summary>
    /// TByte9
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte9
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public Byte[] abyByte;
    }

    #endregion

    #region "用到TObberaDate常用typedef宣告"

    /// <summary>
    /// TObberaDate
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TObberaDate
    {
        public UInt16 ushtYear;
        public Byte bytMon;
        public Byte bytDay;
    }

    #endregion

    #region "用到TObberaDateTime常用typedef宣告"

    /// <summary>
    /// TObberaDateTime
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TObberaDateTime
    {
        public TObberaDate struDate;
        public TObberaTime struTime;
    }

    #endregion

    #region "用到TObberaFutAccount常用typedef宣告"

    /// <summary>
    /// TObberaFutAccount
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TObberaFutAccount
    {
        public TByte abyType;
        public TByte7 abyBroker;
        public TByte3 abyIBCode;
        public TByte7 abyAcno;
        public TByte3 abySubAcno;
        public TByte abyReserve;
    }

    #endregion

    #region "用到TObberaIDAccount常用typedef宣告"

    /// <summary>
    /// TObberaIDAccount
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TObberaIDAccount
    {
        public TByte abyType;
        public TByte14 abyIDCode;
        public TByte7 abyReserve;
    }

    #endregion

    #region "用到TObberaRealReportInput常用typedef宣告"

    /// <summary>
    /// TObberaRealReportInput
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TObberaRealReportInput
    {
        public UInt32 dwCnt;
    }

    #endregion

    #region "用到TObberaStkAccount常用typedef宣告"

    /// <summary>
    /// TObberaStkAccount
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TObberaStkAccount
    {
        public TByte abyType;
        public TByte4 abyUnit;
        public TByte7 abyAcno;
        public TByte3 abySubAcno;
        public TByte7 abyReserve;
    }

    #endregion

    #region "用到DLL API常用typedef宣告"

    /// <summary>
    /// TObberaSubscribeKeyClient
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TObberaSubscribeKeyClient
    {
        public TByte22 struRealTimeKey;
    }

    /// <summary>
    /// TObberaSubscribeKeyComm
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TObberaSubscribeKeyComm
    {
        public Byte byUpdate;
        public TByte22 struRealTimeKey;
    }

    /// <summary>
    /// TObberaTime
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TObberaTime
    {
        public Byte bytHour;
        public Byte bytMin;
        public Byte bytSec;
        public UInt16 ushtMSec;
    }

    /// <summary>
    /// enumEnvironmentMode
    /// </summary>
    public enum enumEnvironmentMode : byte
    {
        /// <summary>
        /// UAT測試版
        /// </summary>
        UAT = 1,

        /// <summary>
        /// Product正式版
        /// </summary>
        PROD = 2,
    }

    /// <summary>
    /// enumKLineType
    /// </summary>
    public enum enumKLineType : int
    {
        /// <summary>
        /// 分
        /// </summary>
        分 = 3,

        /// <summary>
        /// 日線
        /// </summary>
        日線 = 11,

        /// <summary>
        /// 週線
        /// </summary>
        週線 = 12,

        /// <summary>
        /// 月線
        /// </summary>
        月線 = 13,

        /// <summary>
        /// 還原日線
        /// </summary>
        還原日線 = 21,
    }

    /// <summary>
    /// enumLangType
    /// </summary>
    public enum enumLangType : int
    {
        /// <summary>
        /// 正體中文(Big5)
        /// 第1欄=n
        /// </summary>
        NORMAL = 0,

        /// <summary>
        /// 正體中文(UTF8)
        /// 第2欄=u
        /// </summary>
        UTF8 = 1,

        /// <summary>
        /// 簡體中文
        /// 第3欄=s
        /// </summary>
        SC = 2,
    }

    /// <summary>
    /// enumLogType
    /// </summary>
    public enum enumLogType : int
    {
        /// <summary>
        /// 不記錄
        /// </summary>
        NONE = 0,

        /// <summary>
        /// Event紀錄
        /// 登入/斷線事件.
        /// </summary>
        System = 1,

        /// <summary>
        /// NONE+SB通知訊息
        /// NONE+API內部錯誤.
        /// API呼叫錯誤.
        /// 行情訂閱/訂閱異動.
        /// </summary>
        COMMON = 2,

        /// <summary>
        /// Common+SB行情訊息
        /// </summary>
        COMMON_WITH_QUOTE = 3,

        /// <summary>
        /// Common+SB訊息+SB行情訊息
        /// </summary>
        ALL = 4,
    }

    /// <summary>
    /// enumMarketType
    /// </summary>
    public enum enumMarketType : byte
    {
        /// <summary>
        /// 上市
        /// </summary>
        [Description("上市")]
        TWSE = 1,

        /// <summary>
        /// 上櫃
        /// </summary>
        [Description("上櫃")]
        TWOTC = 2,

        /// <summary>
        /// 期貨
        /// </summary>
        [Description("期貨")]
        TAIFEX = 3,

        /// <summary>
        /// 興櫃
        /// </summary>
        [Description("興櫃")]
        TWEMERGING = 4,

        /// <summary>
        /// 盤中零股上市
        /// </summary>
        [Description("盤中零股上市")]
        TWSEODD = 5,

        /// <summary>
        /// 盤中零股上櫃
        /// </summary>
        [Description("盤中零股上櫃")]
        TWOTCODD = 6,

        /// <summary>
        /// 新加坡交易所
        /// </summary>
        [Description("新加坡交易所")]
        SGX = 202,

        /// <summary>
        /// 芝商所CME Group
        /// </summary>
        [Description("芝商所CME Group")]
        CME = 203,

        /// <summary>
        /// 芝商所原CBOT
        /// </summary>
        [Description("芝商所原CBOT")]
        CBOT = 204,

        /// <summary>
        /// 東京商品 TOCOM
        /// </summary>
        [Description("東京商品 TOCOM")]
        TCE = 205,

        /// <summary>
        /// 日本交易所JPX
        /// </summary>
        [Description("日本交易所JPX")]
        OSE = 207,

        /// <summary>
        /// 香港交易所
        /// </summary>
        [Description("香港交易所")]
        HKFE = 208,

        /// <summary>
        /// 洲際-美國ICE-US交易所
        /// </summary>
        [Description("洲際-美國ICE-US交易所")]
        NYBOT = 209,

        /// <summary>
        /// 洲際-英國ICE-UK交易所
        /// </summary>
        [Description("洲際-英國ICE-UK交易所")]
        LIFFE = 210,

        /// <summary>
        /// 歐洲交易所
        /// </summary>
        [Description("歐洲交易所")]
        XEUREX = 211,

        /// <summary>
        /// 澳洲交易所
        /// </summary>
        [Description("澳洲交易所")]
        ASX = 212,

        /// <summary>
        /// CBOE期貨交易所
        /// </summary>
        [Description("CBOE期貨交易所")]
        CBOE = 215,
    }

    /// <summary>
    /// enumQueryErrorType
    /// </summary>
    internal enum enumQueryErrorType : int
    {
        OverRQRPLimit = 1,
        OverSBOnceLimit = 2,
        OverSBTotalLimit = 3,
        OverRQRPOrderLimit = 4,
        OverRQRPLoginLimit = 5,
    }

    /// <summary>
    /// enumQuoteFiveTickIndexType
    /// </summary>
    public enum enumQuoteFiveTickIndexType : int
    {
        /// <summary>
        /// 第1買量
        /// </summary>
        第一買量 = 0,

        /// <summary>
        /// 第2買量
        /// </summary>
        第二買量 = 1,

        /// <summary>
        /// 第3買量
        /// </summary>
        第三買量 = 2,

        /// <summary>
        /// 第4買量
        /// </summary>
        第四買量 = 3,

        /// <summary>
        /// 第5買量
        /// </summary>
        第五買量 = 4,

        /// <summary>
        /// 第1買價
        /// </summary>
        第一買價 = 5,

        /// <summary>
        /// 第2買價
        /// </summary>
        第二買價 = 6,

        /// <summary>
        /// 第3買價
        /// </summary>
        第三買價 = 7,

        /// <summary>
        /// 第4買價
        /// </summary>
        第四買價 = 8,

        /// <summary>
        /// 第5買價
        /// </summary>
        第五買價 = 9,

        /// <summary>
        /// 第1賣量
        /// </summary>
        第一賣量 = 10,

        /// <summary>
        /// 第2賣量
        /// </summary>
        第二賣量 = 11,

        /// <summary>
        /// 第3賣量
        /// </summary>
        第三賣量 = 12,

        /// <summary>
        /// 第4賣量
        /// </summary>
        第四賣量 = 13,

        /// <summary>
        /// 第5賣量
        /// </summary>
        第五賣量 = 14,

        /// <summary>
        /// 第1賣價
        /// </summary>
        第一賣價 = 15,

        /// <summary>
        /// 第2賣價
        /// </summary>
        第二賣價 = 16,

        /// <summary>
        /// 第3賣價
        /// </summary>
        第三賣價 = 17,

        /// <summary>
        /// 第4賣價
        /// </summary>
        第四賣價 = 18,

        /// <summary>
        /// 第5賣價
        /// </summary>
        第五賣價 = 19,

        IndexFlag20 = 20,
        IndexFlag21 = 21,

        /// <summary>
        /// 第6買量
        /// </summary>
        第六買量 = 22,

        /// <summary>
        /// 第7買量
        /// </summary>
        第七買量 = 23,

        /// <summary>
        /// 第8買量
        /// </summary>
        第八買量 = 24,

        /// <summary>
        /// 第9買量
        /// </summary>
        第九買量 = 25,

        /// <summary>
        /// 第10買量
        /// </summary>
        第十買量 = 26,

        /// <summary>
        /// 第6買價
        /// </summary>
        第六買價 = 27,

        /// <summary>
        /// 第7買價
        /// </summary>
        第七買價 = 28,

        /// <summary>
        /// 第8買價
        /// </summary>
        第八買價 = 29,

        /// <summary>
        /// 第9買價
        /// </summary>
        第九買價 = 30,

        /// <summary>
        /// 第10買價
        /// </summary>
        第十買價 = 31,

        /// <summary>
        /// 第6賣量
        /// </summary>
        第六賣量 = 32,

        /// <summary>
        /// 第7賣量
        /// </summary>
        第七賣量 = 33,

        /// <summary>
        /// 第8賣量
        /// </summary>
        第八賣量 = 34,

        /// <summary>
        /// 第9賣量
        /// </summary>
        第九賣量 = 35,

        /// <summary>
        /// 第10賣量
        /// </summary>
        第十賣量 = 36,

        /// <summary>
        /// 第6賣價
        /// </summary>
        第六賣價 = 37,

        /// <summary>
        /// 第7賣價
        /// </summary>
        第七賣價 = 38,

        /// <summary>
        /// 第8賣價
        /// </summary>
        第八賣價 = 39,

        /// <summary>
        /// 第9賣價
        /// </summary>
        第九賣價 = 40,

        /// <summary>
        /// 第10賣價
        /// </summary>
        第十賣價 = 41,

        IndexFlag42 = 42,
        IndexFlag43 = 43,
        IndexFlag50 = 50,
        IndexFlag51 = 51,
    }

    /// <summary>
    /// enumQuoteIndexType
    /// </summary>
    public enum enumQuoteIndexType : int
    {
        /// <summary>
        /// 開盤
        /// </summary>
        開盤 = 0,

        /// <summary>
        /// 最高
        /// </summary>
        最高 = 1,

        /// <summary>
        /// 最低
        /// </summary>
        最低 = 2,

        /// <summary>
        /// 買價
        /// </summary>
        買價 = 3,

        /// <summary>
        /// 累計外盤量
        /// </summary>
        累計外盤量 = 4,

        /// <summary>
        /// 賣價
        /// </summary>
        賣價 = 5,

        /// <summary>
        /// 累計內盤量
        /// </summary>
        累計內盤量 = 6,

        /// <summary>
        /// 成交價
        /// </summary>
        成交價 = 7,

        /// <summary>
        /// 總成交金額
        /// </summary>
        總成交金額 = 8,

        /// <summary>
        /// 單量
        /// </summary>
        單量 = 9,

        /// <summary>
        /// 總成交量
        /// </summary>
        總成交量 = 10,

        /// <summary>
        /// 定價量
        /// </summary>
        定價量 = 11,

        /// <summary>
        /// 未平倉量
        /// </summary>
        未平倉量 = 12,

        /// <summary>
        /// 結算價
        /// </summary>
        結算價 = 13,

        /// <summary>
        /// 合約高價
        /// </summary>
        合約高價 = 14,

        /// <summary>
        /// 合約低價
        /// </summary>
        合約低價 = 15,

        /// <summary>
        /// 委託買進總筆數
        /// </summary>
        委託買進總筆數 = 16,

        /// <summary>
        /// 委託買進總口數
        /// </summary>
        委託買進總口數 = 17,

        /// <summary>
        /// 委託賣出總筆數
        /// </summary>
        委託賣出總筆數 = 18,

        /// <summary>
        /// 委託賣出總口數
        /// </summary>
        委託賣出總口數 = 19,

        /// <summary>
        /// 累計買進成交筆數
        /// </summary>
        累計買進成交筆數 = 20,

        /// <summary>
        /// 累計賣出成交筆數
        /// </summary>
        累計賣出成交筆數 = 21,

        IndexFlag22 = 22,

        /// <summary>
        /// 波動率
        /// </summary>
        波動率 = 23,

        /// <summary>
        /// 虛擬最佳一檔買進價
        /// </summary>
        虛擬最佳一檔買進價 = 24,

        /// <summary>
        /// 虛擬最佳一檔買進量
        /// </summary>
        虛擬最佳一檔買進量 = 25,

        /// <summary>
        /// 虛擬最佳一檔賣出價
        /// </summary>
        虛擬最佳一檔賣出價 = 26,

        /// <summary>
        /// 虛擬最佳一檔賣出量
        /// </summary>
        虛擬最佳一檔賣出量 = 27,

        IndexFlag28 = 28,
        IndexFlag29 = 29,

        /// <summary>
        /// 第一買量
        /// </summary>
        第一買量 = 42,

        /// <summary>
        /// 第一賣量
        /// </summary>
        第一賣量 = 43,

        /// <summary>
        /// delay一秒的成交價
        /// </summary>
        delay一秒的成交價 = 45,

        /// <summary>
        /// 瞬間價格趨勢
        /// 空值:價格持平/
        /// F:期貨試撮/
        /// Y:試搓趨勢往上/
        /// Z:試搓趨勢往下
        /// </summary>
        瞬間價格趨勢 = 48,

        /// <summary>
        /// 昨收價
        /// </summary>
        昨收價 = 201,

        /// <summary>
        /// 漲停價
        /// </summary>
        漲停價 = 202,

        /// <summary>
        /// 跌停價
        /// </summary>
        跌停價 = 203,

        /// <summary>
        /// 交易狀態
        /// </summary>
        交易狀態 = 240,

        /// <summary>
        /// 試撮價
        /// </summary>
        試撮價 = 241,

        /// <summary>
        /// 試撮量
        /// 上市/上櫃/興櫃試搓專用
        /// </summary>
        試撮量 = 242,

        /// <summary>
        /// 開盤參考價
        /// </summary>
        開盤參考價 = 254,

        /// <summary>
        /// 開盤參考價清盤用
        /// </summary>
        開盤參考價清盤用 = 255,
    }

    /// <summary>
    /// enumQuoteStkInfoIndexType
    /// </summary>
    public enum enumQuoteStkInfoIndexType : int
    {
        試搓成交時間 = 53,
    }

    /// <summary>
    /// enumQuoteType
    /// </summary>
    internal enum enumQuoteType : int
    {
        /// <summary>
        /// 自選股即時行情(自選推送)
        /// 1.標的代碼/商品代碼QuoteSymbol
        /// 2.行情內容QuoteIndex
        ///   0開盤/ '1'最高/ '2'最低/ '7'成交價/ '8'總成交金額/
        ///   '9'單量/ '10'總成交量/ '11'定價量/ '13'結算價/
        ///   '12'未平倉量/ '201'昨收/ '202'漲停/ '203'跌停/ '14'合約高價/ '15'合約低價
        /// </summary>
        Watchlist = 0,

        /// <summary>
        /// 自選股即時行情(有成交量.1秒推1次 支援5線~10線 現貨).
        /// 1.標的代碼/商品代碼QuoteSymbol
        /// 2.行情內容QuoteIndex
        ///   0開盤/ '1'最高/ '2'最低/ '7'成交價/ '8'總成交金額/
        ///   '9'單量/ '10'總成交量/ '11'定價量/ '13'結算價/
        ///   '12'未平倉量/ '201'昨收/ '202'漲停/ '203'跌停/ '14'合約高價/ '15'合約低價
        /// </summary>
        WatchlistAll = 1,

        /// <summary>
        /// 五檔即時行情A(5線手 支援5線~10線 現貨)
        /// 1.標的代碼/商品代碼QuoteSymbol
        /// 2.行情內容QuoteIndex
        ///   '42'買價第一檔 '43'賣價第一檔 '3'買價 '5'賣價 '4'累計外盤量 '6'累計內盤量 '20'累計買進成交筆數 '21'累計賣出成交筆數
        ///   0這檔買量/10這檔賣量/5這檔買價/15這檔賣價.
        /// </summary>
        FiveTickA = 2,

        /// <summary>
        /// 五檔即時行情B(20線手)
        /// 1.標的代碼/商品代碼QuoteSymbol
        /// 2.行情內容QuoteIndex
        ///  '42'買價第一檔 '43'賣價第一檔 '3'買價 '5'賣價 '4'累計外盤量 '6'累計內盤量 '20'累計買進成交筆數 '21'累計賣出成交筆數
        ///  '51'買賣價量筆數 20線手
        /// </summary>
        FiveTickB = 3,

        /// <summary>
        /// 商品即時行情
        /// nMatchType=0 區間查詢
        ///  行情內容QuoteIndex
        ///  '7'成交價 '8'總成交金額 '9'單量 '10'總成交量 '45'delay一秒的成交價 '48'瞬間價格趨勢 '53'試搓成交時間
        ///  輸出:tick
        /// nMatchType=1 最後筆數
        ///  行情內容QuoteIndex
        ///  '7'成交價 '8'總成交金額 '9'單量 '10'總成交量
        ///  輸出:tick
        /// 盤前試撮不提供成交價(QuoteIndex=7).
        /// 上市/上櫃/興櫃試搓會帶試撮價(241)試撮量(242)
        /// </summary>
        StockTick = 4,

        /// <summary>
        /// 市場資訊(加權指數/成交量值)
        /// </summary>
        MarketInformation = 5,

        /// <summary>
        /// 商品基本資料(現貨正股)
        /// QuoteSymbol:Null帶入市場代號;帶入股票代號
        ///  行情內容QuoteIndex
        ///  '13'停資 '14'停融 '15'限資 '16'限融 '17'融資限額 '18'限額
        ///  '71'處置 '72'注意
        ///  '73'注意(交易所) '74'注意(公司) '75'注意(市場) 76丙種 '77'丁種
        ///  '80景氣燈號 '81當日注意股 '82現股當沖 '83信用當沖 211股期 212股選 213興櫃
        /// </summary>
        StockInformation = 6,
    }

    /// <summary>
    /// enumSUBSCRIBE_TYPE
    /// </summary>
    public enum enumSUBSCRIBE_TYPE : byte
    {
        /// <summary>
        /// 新增
        /// </summary>
        ADD = 0,

        /// <summary>
        /// 移除
        /// </summary>
        REMOVE = 1,
    }

    /// <summary>
    /// enumStkTickSelectType
    /// </summary>
    public enum enumStkTickSelectType : int
    {
        /// <summary>
        /// 區間查詢
        /// </summary>
        區間查詢 = 0,

        /// <summary>
        /// 最後筆數
        /// </summary>
        最後筆數 = 1,
    }

    /// <summary>
    /// enumStkWarningType
    /// </summary>
    public enum enumStkWarningType : int
    {
        /// <summary>
        /// 處置股票
        /// </summary>
        處置股票 = 0,

        /// <summary>
        /// 理財節目異常推介個股
        /// </summary>
        理財節目異常推介個股 = 1,

        /// <summary>
        /// 特殊異常股票
        /// </summary>
        特殊異常股票 = 2,
    }

    #endregion
}
