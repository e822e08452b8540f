// 策略狀態：即廣域的 EWGW.eSStatus (回傳的狀態與 SStatus.SstError 等比較時須為同一型別)
global using SStatus = EWGW.eSStatus;
