using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.KNC
{
  /// <summary>
  /// 마이크로젠 PLC 통신모듈 DataModel KncGroup Class 입니다.<p/>
  /// </summary>
  [Serializable]
  public class KncGroup : Group
  {
    /// <summary>
    /// KNC Bit 장비들의 최대연속 Point 크기 : 7168 
    /// </summary>
    private const int MAX_BIT_POINT = 7168;

    /// <summary>
    /// KNC Word 장비들의 최대연속 Point 크기 : 960 
    /// </summary>
    private const int MAX_WORD_POINT = 960;

    protected override WordBlock NewWordInstance
    {
      get
      {
        return new KncWordBlock();
      }
    }

    protected override BitBlock NewBitInstance
    {
      get
      {
        return new KncBitBlock();
      }
    }

    public override bool IsBit
    {
      get
      {
        return Device.IsBit;
      }
    }

    /// <summary>
    /// Bit groups use a split gap of 2048 points; word groups keep the base rule.
    /// </summary>
    public override int SplitGapPointSize
    {
      get
      {
        if (IsBit)
        {
          return 2048;
        }
        return base.SplitGapPointSize;
      }
    }

    /// <summary>
    /// Upper bound on contiguous points per block: 7168 for bits, 960 for words.
    /// </summary>
    internal override int MaxPointSize
    {
      get
      {
        if (IsBit)
          {
             return MAX_BIT_POINT;
          }
          return MAX_WORD_POINT;
        }
    }
  }
}
