-- 示例数据：两家店铺（父子渠道）、一个仓库、货品（颜色、尺码）、用户及店铺权限、一张调出单、一张调入单
INSERT INTO Customer VALUES ('S01', '总店', '总店', NULL, '自营');
INSERT INTO Customer VALUES ('S02', '分店', '分店', 'S01', '加盟');
INSERT INTO Warehouse VALUES ('W01', '总仓');
INSERT INTO [Right] VALUES ('U01', '张三', 'S01');
INSERT INTO [Right] VALUES ('U02', '李四', 'S02');
INSERT INTO RightCust VALUES ('U01', '全部');
INSERT INTO RightCust VALUES ('U02', 'S02');
INSERT INTO RightCustEdit VALUES ('U01', 'S01');
INSERT INTO RightCustEdit VALUES ('U02', 'S02');
INSERT INTO UserRight VALUES ('U01', 'ShowDpPrice');
INSERT INTO UserRight VALUES ('U01', 'ShopLoadInShowRetailPrice');
INSERT INTO UserRight VALUES ('U01', 'ShopLoadInShowBalancePrice');
INSERT INTO UserGoodsScheme VALUES ('U01', 'ShopLoadIn', 'Pattern', 1);
INSERT INTO BuisnessMan VALUES ('B01', '王五');
INSERT INTO Goods VALUES ('G001', '衬衫', 199, 'P01', 'I01', 'SC1');
INSERT INTO Goods VALUES ('G002', '长裤', 299, 'P02', 'I02', 'SC1');
INSERT INTO DictSize VALUES ('SC1', 'S', 'S1', 1);
INSERT INTO DictSize VALUES ('SC1', 'M', 'S2', 2);
INSERT INTO DictSize VALUES ('SC1', 'L', 'S3', 3);
INSERT INTO Color VALUES ('01', '黑色');
INSERT INTO Color VALUES ('02', '白色');
INSERT INTO GoodsColor VALUES ('G001', '01');
INSERT INTO GoodsColor VALUES ('G001', '02');
INSERT INTO GoodsColor VALUES ('G002', '01');
INSERT INTO Delivery VALUES ('D001', 0);
INSERT INTO ShopTOut (ShopTOutID, ToutShop, TinShop, Tout_Date, Flag) VALUES ('T261201001', 'S02', 'S01', '2026-12-01 00:00:00.000', 1);
INSERT INTO ShopTOut (ShopTOutID, ToutShop, TinShop, Tout_Date, Flag) VALUES ('T261202001', 'S02', 'S01', '2026-12-02 00:00:00.000', 0);
INSERT INTO ShopTOutGoods VALUES ('T2612010010001', 'T261201001', 'G001', 5);
INSERT INTO ShopTOutDetail (ShopTOutGoodsID, ColorID, Long, S1, S2) VALUES ('T2612010010001', '01', '-', 2, 3);
INSERT INTO ShopTOutGoods VALUES ('T2612020010001', 'T261202001', 'G002', 4);
INSERT INTO ShopTOutDetail (ShopTOutGoodsID, ColorID, Long, S2, S3) VALUES ('T2612020010001', '01', '-', 1, 3);
INSERT INTO ShopTin (ShopTinID, ToutShop, TinShop, Tin_Date, Operator, Remark, ShopToutID, FmWarehouse_No, Type, BuisnessManID, Input_Date, IsAgent, Posted, JiZhang)
    VALUES ('J261201001', 'S02', 'S01', '2026-12-01 00:00:00.000', 'U01', '示例调入', 'T261201001', 'W01', 2, 'B01', '2026-12-01 09:30:00.000', 0, 0, 0);
INSERT INTO ShopTinGoods (ShopTinGoodsID, ShopTinID, Goods_No, Grade, Quantity, UnitPrice, BalancePrice, OutPrice)
    VALUES ('J2612010010001', 'J261201001', 'G001', '', 5, 199, 150, 120);
INSERT INTO ShopTinDetail (ShopTinGoodsID, ColorID, Long, S1, S2) VALUES ('J2612010010001', '01', '-', 2, 3);
INSERT INTO ShopTinSSGoods (ShopTinSSGoodsID, ShopTinID, Goods_No, Grade, Quantity, UnitPrice, BalancePrice, OutPrice)
    VALUES ('J2612010010001', 'J261201001', 'G001', '', 4, 199, 150, 120);
INSERT INTO ShopTinSSDetail (ShopTinSSGoodsID, ColorID, Long, S1, S2) VALUES ('J2612010010001', '01', '-', 2, 2);
