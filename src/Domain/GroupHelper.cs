/*
 * Maps a reminder type string to the name of the group it is shown under. CalcGroup compares the
 * type with fixed lists by exact, case-sensitive string match. A type that matches nothing keeps
 * the default group unless one of the two substring rules after the switch recognizes it. It holds
 * no state, and its result depends only on its argument.
 */
namespace ZenlaTia.Notification.Domain
{
    public class GroupHelper
    {
        /// <summary>
        /// 获取分组名称
        /// </summary>
        /// <param name="remindType"></param>
        /// <returns></returns>
        public static string CalcGroup(string? remindType)
        {
            // Default group for null and unlisted types; the check after the switch compares
            // against this value to detect that nothing matched.
            var res = "其他";
            // A null type matches no case and keeps the default group, and the null-conditional
            // checks below also leave it unchanged.
            switch (remindType)
            {
                case "询价提醒":
                case "加工招标公告":
                case "询价可开标提醒":
                    res = "询价";
                    break;
                case "合同收款计划提醒":
                    res = "财务";
                    break;
                case "设备空闲提醒":
                    res = "产能";
                    break;
                case "扣款提醒":
                case "已回单审核提醒":
                case "外协加工发送提醒":
                case "往来单据发送提醒":
                    res = "协作";
                    break;
                case "报工提醒":
                case "提前提醒":
                case "延期提醒":
                case "开单审核提醒":
                case "任务作废提醒":
                case "开单待发送提醒":
                case "开单审核汇总提醒":
                case "外协开单审核提醒":
                case "外协加工回单提醒":
                case "工序即将完成提醒":
                case "外协开单审核汇总提醒":
                case "加工单超时未回填提醒":
                case "开单已审核通过提醒":
                case "BOM审核通过提醒":
                case "询价截止未开标提醒":
                    res = "生产";
                    break;
                case "新检测任务提醒":
                case "检测任务完成提醒":
                    res = "检测";
                    break;
                case "开始试模提醒":
                case "试模补报提醒":
                case "试模单创建提醒":
                case "试模任务下机提醒":
                case "试模失败任务下机提醒":
                case "试模任务失败下机提醒":
                    res = "试模";
                    break;
                case "策略绑定提醒":
                case "策略解除绑定提醒":
                    res = "基础设置";
                    break;
                case "账套到期":
                case "复工登记公告":
                case "周报工率提醒":
                case "模来模往公告":
                case "加工点复工提醒":
                case "往来单位公告提醒":
                case "客服申请辅助登录验证码":
                    res = "平台";
                    break;
                case "新员工添加提醒":
                    res = "内部通知";
                    break;
                case "物料状态提醒":
                case "物流运输单提醒":
                case "物料要求到料提醒":
                case "物料预计到料提醒":
                case "物流运输单接收提醒":
                case "物流运输单揽件提醒":
                case "BOM申购":
                case "BOM下料":
                    res = "物料";
                    break;
                case "任务提醒":
                case "任务变动提醒":
                case "项目变动提醒":
                case "每日任务提醒":
                case "前置任务完成提醒":
                case "任务计划时间调整提醒":
                case "每日任务提醒(其他人员)":
                    res = "任务";
                    break;
                case "公告提醒":
                case "审核结果通知":
                case "抄送任务提醒":
                case "审批任务提醒":
                    res = "OA";
                    break;
                case "项目事务变动提醒":
                case "项目事务附件提醒":
                case "项目事务开始提醒":
                case "项目事务调整提醒":
                case "项目事务暂停提醒":
                case "项目事务结束提醒":
                case "项目事务审批提醒":
                case "项目事务批注提醒":
                case "项目事务输出文档提醒":
                case "项目事务进度汇报提醒":
                case "项目事务新任务提醒":
                case "项目事务子事务提醒":
                    res = "项目事务";
                    break;
            }
            //未知分组先特殊处理
            if (res == "其他")
            {
                // Any unlisted type containing "试模" falls into that group, for example a new
                // trial-mold reminder name that the switch does not list.
                if (remindType?.Contains("试模") == true)
                {
                    res = "试模";
                }
                // Checked after the contains test, so a type that both contains "试模" and starts
                // with "项目事务" ends up in 项目事务.
                if (remindType?.StartsWith("项目事务") == true)
                {
                    res = "项目事务";
                }
            }
            // Always returns a non-null group name, "其他" when no rule applies.
            return res;
        }
    }
}
